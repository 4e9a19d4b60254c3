using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Garbebex.Domain.Registry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Cliente HTTP del Registry, fase 7.15.5.B.1 (ver
/// <c>Planificacion_Arquitectura_Registro_Garbebex.md §7.6</c> y §7.8).
///
/// Reglas que vinculan a este archivo:
/// <list type="bullet">
///   <item>El error del Registry NUNCA debe romper el arranque local (§8.5.4 — invariante
///         "WISP/request riders" reforzado: el delta-relay del sprint 7.15.5.A depende del
///         mismo principio).</item>
///   <item>El timeout es corto y agresivo, especialmente en heartbeat (3s).</item>
///   <item>El handshake admite una cadena vacía desde el primer momento: ahora mismo el
///         <see cref="ILicenseTokenProvider"/> registrado es el noop y devuelve <c>""</c>,
///         así que las requests NO llevan <c>Authorization</c> hasta que llegue el provider
///         JWT del repo hermano (7.15.5.B.2 segunda parte, fuera de esta fase).</item>
/// </list>
///
/// Headers que SÍ añadimos siempre:
/// <list type="bullet">
///   <item><c>X-API-Version: 2026-05-07</c> — congelado por el snapshot del repo.</item>
///   <item><c>Accept: application/json</c> + <c>Content-Type: application/json</c>.</item>
///   <item><c>Authorization: Bearer &lt;token&gt;</c> SOLO si hay token no vacío.</item>
/// </list>
///
/// Reintentos <c>POST /register</c>: hasta <c>RegisterMaxAttempts</c> intentos con backoff
/// exponencial corto (0,5s, 1s, 2s… más jitter de hasta 100 ms). El reintento del heartbeat
/// cae sobre el <c>BackgroundService</c> (<c>RegistryHeartbeatService</c> en
/// <c>src/Garbebex.Infrastructure/Hosted/</c>), que lee <c>RegisteredAt</c> y reintenta
/// el register si quedó null tras un arranque sin red. El cliente aquí sólo hace
/// un loop corto interno en el primer arranque para que las primeras decisiones aguanten un
/// hipo de red sin tener que esperar al siguiente tick del heartbeat.
/// </summary>
public sealed class RegistryHttpClient : IRegistryClient
{
    private readonly HttpClient _httpClient;
    private readonly RegistryOptions _options;
    private readonly ILicenseTokenProvider _tokenProvider;
    private readonly ILogger<RegistryHttpClient> _logger;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// JSON join: la librería default usa snake_case en producción? NO — el contract del
    /// Registry habla camelCase ("licenseId", "machineId"). El nuevo cliente respeta el
    /// naming camelCase para no romper la lectura doble server↔Registry que ya documentó el
    /// spec (ver §6.4 DECISIÓN 43).
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public RegistryHttpClient(
        HttpClient httpClient,
        IOptions<RegistryOptions> options,
        ILicenseTokenProvider tokenProvider,
        ILogger<RegistryHttpClient> logger,
        TimeProvider timeProvider)
    {
        // timeProvider is not null-checked here, yet RegisterAsync does not use it while
        // HeartbeatAsync does.
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tokenProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClient = httpClient;
        // Options are read once at construction, so later configuration reloads do not affect this
        // instance.
        _options = options.Value;
        _tokenProvider = tokenProvider;
        _logger = logger;
        _timeProvider = timeProvider;

        // Configuramos el base URL y los headers obligatorios una sola vez. Si el host inyecta
        // un HttpClient ya configurado, el base URL y el header de versión no se sobrescriben.
        // El base URL tiene que terminar en '/' para que la concatenación relativa
        // ("register", "locate/{id}") tome el prefijo completo. Normalizamos en la frontera.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
        }

        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The Contains check keeps a version header already set on an injected client from being
        // added twice.
        if (!_httpClient.DefaultRequestHeaders.Contains(RegistryOptions.ApiVersionHeader))
        {
            _httpClient.DefaultRequestHeaders.Add(RegistryOptions.ApiVersionHeader, RegistryOptions.ApiVersion);
        }
    }

    /// <inheritdoc />
    public async Task RegisterAsync(RegistrationPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var attempts = 0;
        // Math.Max guarantees at least one attempt even when the option is zero or negative.
        var maxAttempts = Math.Max(1, _options.RegisterMaxAttempts);

        Exception? lastException = null;
        while (attempts < maxAttempts)
        {
            attempts++;
            try
            {
                // The linked source enforces a per-attempt timeout and still honours caller
                // cancellation. A timeout surfaces as TaskCanceledException, which the filter
                // below treats as retryable.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(_options.RegisterTimeoutSeconds));

                using var request = await BuildPostRequest("register", payload, cts.Token)
                    .ConfigureAwait(false);
                using var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation(
                        "registry_register_succeeded — machineId={MachineId}, attempt={Attempt}",
                        payload.MachineId, attempts);
                    return;
                }

                // A non-success status is turned into RegistryHttpException so it takes the same
                // retry path as network failures. The body is cut to 512 characters before it goes
                // into the message.
                var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                throw new RegistryHttpException(
                    $"register fallo con {(int)response.StatusCode} {response.StatusCode}: {Truncate(body)}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or RegistryHttpException)
            {
                // Any other exception type is outside the filter and escapes on the first attempt
                // without a retry.
                lastException = ex;
                var willRetry = attempts < maxAttempts;
                _logger.LogWarning(ex,
                    "registry_register_failed — machineId={MachineId}, attempt={Attempt}, willRetry={WillRetry}",
                    payload.MachineId, attempts, willRetry);

                // No delay runs after the last attempt; control goes straight to the final throw.
                if (!willRetry)
                    break;

                // Backoff exponencial 2^intento × 250 ms más un jitter de hasta 100 ms.
                var delayMs = (int)(Math.Pow(2, attempts) * 250) + Random.Shared.Next(0, 100);
                // Example: after attempt 1 the delay is 500 ms plus up to 99 ms, and after attempt
                // 2 it is 1000 ms plus jitter. This delay uses the caller's token, not the
                // per-attempt one, so only caller cancellation can cut it short, and that
                // cancellation escapes as an exception.
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only after every attempt failed. lastException holds the final failure so the
        // caller can inspect it.
        throw new RegistryHttpException(
            $"register agotó {maxAttempts} intentos para machineId={payload.MachineId}", lastException);
    }

    /// <inheritdoc />
    public async Task HeartbeatAsync(HeartbeatPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Latency is measured with the injected TimeProvider and only logged on success.
        var startedAt = _timeProvider.GetUtcNow();

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(_options.HeartbeatTimeoutSeconds));

            using var request = await BuildPostRequest("heartbeat", payload, cts.Token).ConfigureAwait(false);
            using var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                throw new RegistryHttpException(
                    $"heartbeat fallo con {(int)response.StatusCode}: {Truncate(body)}");
            }

            // The latency covers only the send and status check; it ends before logging.
            var latencyMs = (_timeProvider.GetUtcNow() - startedAt).TotalMilliseconds;
            _logger.LogInformation(
                "registry_heartbeat_succeeded — machineId={MachineId}, latencyMs={LatencyMs}",
                payload.MachineId, (long)latencyMs);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or RegistryHttpException)
        {
            _logger.LogWarning(ex,
                "registry_heartbeat_failed — machineId={MachineId}, error={Error}",
                payload.MachineId, ex.GetType().Name);
            // Failures are logged and rethrown. Whether a failed heartbeat is ignored is left to
            // the caller.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<LocateResponse?> LocateAsync(string machineId, CancellationToken cancellationToken)
    {
        // The id is escaped, so characters such as '/' stay inside the one path segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(_options.LocateTimeoutSeconds));

            using var request = await BuildGetRequest(
                $"locate/{Uri.EscapeDataString(machineId)}", cts.Token).ConfigureAwait(false);
            using var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);

            // El Registry devuelve 404 cuando no hay statement aún; eso NO es un error.
            // El cliente trata la ausencia como live-null (ver IRegistryClient).
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;

            // Any status other than success or 404 throws HttpRequestException, which is logged
            // below and rethrown.
            response.EnsureSuccessStatusCode();
            // A 200 response whose body is the JSON literal null also yields null, just like a
            // 404.
            return await response.Content.ReadFromJsonAsync<LocateResponse>(JsonOptions, cts.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex,
                "registry_locate_failed — machineId={MachineId}", machineId);
            throw;
        }
    }

    private async Task<HttpRequestMessage> BuildPostRequest<T>(string path, T body, CancellationToken cancellationToken)
    {
        // The body is serialized with the camelCase options, so payload property names go out in
        // camelCase.
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        };
        await ApplyAuth(req, cancellationToken).ConfigureAwait(false);
        return req;
    }

    private async Task<HttpRequestMessage> BuildGetRequest(string path, CancellationToken cancellationToken)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, path);
        await ApplyAuth(req, cancellationToken).ConfigureAwait(false);
        return req;
    }

    private async Task ApplyAuth(HttpRequestMessage req, CancellationToken cancellationToken)
    {
        // The token is fetched on every request, so a provider can rotate tokens without
        // rebuilding the client.
        var token = await _tokenProvider.GetTokenAsync(cancellationToken).ConfigureAwait(false);

        // Si el token viene vacío NO añadimos `Authorization: Bearer ` (que un servidor estricto
        // podría tratar como un header inválido). En cambio navegamos sin header hasta que
        // llegue el provider real. Ref. sprint 7.15.5.B.2 segunda parte.
        if (!string.IsNullOrWhiteSpace(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// The cut falls on a UTF-16 unit, so a surrogate pair at position 512 can be split.
    /// </summary>
    private static string Truncate(string s, int max = 512)
        => s.Length <= max ? s : s[..max] + "...";
}
