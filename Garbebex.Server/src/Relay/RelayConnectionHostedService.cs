using System.Net.WebSockets;
using System.Text.Json;
using Garbebex.Domain;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Relay;

/// <summary>
/// Mantiene abierto un WebSocket hacia el relay-gateway para que el mobile alcance este servidor
/// por <c>{relay}/{machineId}/…</c>. Formato del túnel (mensajes de texto JSON, camelCase):
/// <list type="bullet">
/// <item>conexión: <c>{ConnectUrl}?machineId={id}</c>;</item>
/// <item>gateway → servidor: <c>{"id","method","path","headers":{k:v},"body":base64|null}</c>, con
/// <c>path</c> ya sin el prefijo <c>/{machineId}</c> (incluye la query);</item>
/// <item>servidor → gateway: <c>{"id","status","headers":{k:v},"body":base64|null}</c>, mismo <c>id</c>.</item>
/// </list>
/// Cada request se reproduce con <see cref="RelayRequestForwarder"/>; si éste falla se responde 502.
/// Si la conexión cae se reintenta tras <see cref="ReconnectDelay"/>. No hace nada con
/// <see cref="RelayOptions.Disabled"/> o sin <see cref="RelayOptions.ConnectUrl"/>.
/// </summary>
public sealed class RelayConnectionHostedService : BackgroundService
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IOptions<RelayOptions> _options;
    private readonly IServiceProvider _services;
    private readonly ILogger<RelayConnectionHostedService> _logger;

    public RelayConnectionHostedService(IOptions<RelayOptions> options, IServiceProvider services, ILogger<RelayConnectionHostedService> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _options.Value;
        if (opts.Disabled || string.IsNullOrWhiteSpace(opts.ConnectUrl))
        {
            _logger.LogInformation("Relay deshabilitado o sin ConnectUrl — no se abre el túnel.");
            return;
        }

        Uri? uri = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (uri is null)
                {
                    var machineId = await _services.GetRequiredService<IMachineIdProvider>()
                        .GetOrGenerateAsync(stoppingToken).ConfigureAwait(false);
                    uri = new Uri($"{opts.ConnectUrl}{(opts.ConnectUrl.Contains('?') ? '&' : '?')}machineId={Uri.EscapeDataString(machineId)}");
                }
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(uri, stoppingToken).ConfigureAwait(false);
                _logger.LogInformation("relay_connected url={Url}", opts.ConnectUrl);
                await PumpAsync(ws, stoppingToken).ConfigureAwait(false);
                _logger.LogWarning("relay_disconnected status={Status}", ws.CloseStatus);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Only the message: the gateway being down repeats on every retry.
                _logger.LogWarning("relay_connection_failed url={Url} error={Error}", opts.ConnectUrl, ex.Message);
            }

            try { await Task.Delay(ReconnectDelay, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task PumpAsync(ClientWebSocket ws, CancellationToken ct)
    {
        using var sendLock = new SemaphoreSlim(1, 1);
        var inFlight = new List<Task>();
        var buffer = new byte[16 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    frame.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;

                var request = JsonSerializer.Deserialize<RelayRequest>(frame.ToArray(), Json);
                if (request is null) continue;
                inFlight.RemoveAll(t => t.IsCompleted);
                inFlight.Add(HandleAsync(ws, sendLock, request, ct));
            }
        }
        finally
        {
            // HandleAsync never throws, so this only waits for the answers still being sent.
            await Task.WhenAll(inFlight).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(ClientWebSocket ws, SemaphoreSlim sendLock, RelayRequest request, CancellationToken ct)
    {
        RelayResponse response;
        try
        {
            response = await _services.GetRequiredService<RelayRequestForwarder>().ForwardAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "relay_forward_failed id={Id}", request.Id);
            response = new RelayResponse(request.Id, StatusCodes.Status502BadGateway, new Dictionary<string, string>(), null);
        }

        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(response, Json);
            await sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "relay_send_failed id={Id}", request.Id);
        }
    }
}
