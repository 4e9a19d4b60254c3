// Stand-in for the relay gateway the server's Relay/RelayConnectionHostedService tunnels to
// (GARBEBEX_RELAY_CONNECT_URL = ws://{host}/relay/connect; the phone gets http://{host}/relay/{machineId}).
// Accepts the server's WebSocket at /relay/connect?machineId={id} and forwards HTTP requests made to
// /relay/{machineId}/… through that tunnel in the wire format the hosted service's comment defines, returning the answers.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace Garbebex.Stubs.Standins;

internal static class RelayGatewayStandin
{
    private sealed record RelayRequest(string Id, string Method, string Path, Dictionary<string, string> Headers, string? Body);
    private sealed record RelayResponse(string Id, int Status, Dictionary<string, string>? Headers, string? Body);

    private sealed class Tunnel(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public ConcurrentDictionary<string, TaskCompletionSource<RelayResponse>> Pending { get; } = new();
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<string, Tunnel> Tunnels = new();
    private static readonly HashSet<string> HopByHop = new(StringComparer.OrdinalIgnoreCase)
        { "Host", "Connection", "Content-Length", "Transfer-Encoding", "Upgrade", "Keep-Alive" };
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(60);

    public static void MapRelayGateway(this WebApplication app)
    {
        app.Map("/relay/connect", async (HttpContext ctx, string? machineId) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrWhiteSpace(machineId))
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var tunnel = new Tunnel(await ctx.WebSockets.AcceptWebSocketAsync());
            Tunnels[machineId] = tunnel;
            try { await ReceiveAnswersAsync(tunnel, ctx.RequestAborted); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally
            {
                Tunnels.TryRemove(new KeyValuePair<string, Tunnel>(machineId, tunnel));
                foreach (var pending in tunnel.Pending.Values) pending.TrySetCanceled();
            }
        });

        app.Map("/relay/{machineId}/{**rest}", async (HttpContext ctx, string machineId) =>
        {
            if (!Tunnels.TryGetValue(machineId, out var tunnel))
            {
                await Results.Json(new { error = "machine_not_connected", machineId }, statusCode: 502).ExecuteAsync(ctx);
                return;
            }
            ctx.Request.Path.StartsWithSegments($"/relay/{machineId}", out var rest);
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body, ctx.RequestAborted);
            var request = new RelayRequest(
                Guid.NewGuid().ToString("N"),
                ctx.Request.Method,
                (rest.HasValue ? rest.ToUriComponent() : "/") + ctx.Request.QueryString.ToUriComponent(),
                ctx.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
                body.Length == 0 ? null : Convert.ToBase64String(body.ToArray()));

            var answer = new TaskCompletionSource<RelayResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            tunnel.Pending[request.Id] = answer;
            RelayResponse response;
            try
            {
                await tunnel.SendLock.WaitAsync(ctx.RequestAborted);
                try { await tunnel.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(request, Json), WebSocketMessageType.Text, true, ctx.RequestAborted); }
                finally { tunnel.SendLock.Release(); }
                response = await answer.Task.WaitAsync(AnswerTimeout, ctx.RequestAborted);
            }
            catch (Exception ex) when (ex is WebSocketException or TimeoutException or TaskCanceledException)
            {
                await Results.Json(new { error = "tunnel_no_answer", machineId }, statusCode: 504).ExecuteAsync(ctx);
                return;
            }
            finally { tunnel.Pending.TryRemove(request.Id, out _); }

            ctx.Response.StatusCode = response.Status;
            foreach (var (name, value) in response.Headers ?? [])
                if (!HopByHop.Contains(name)) ctx.Response.Headers[name] = value;
            if (response.Body is not null) await ctx.Response.Body.WriteAsync(Convert.FromBase64String(response.Body), ctx.RequestAborted);
        });
    }

    private static async Task ReceiveAnswersAsync(Tunnel tunnel, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        while (tunnel.Socket.State == WebSocketState.Open)
        {
            using var frame = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await tunnel.Socket.ReceiveAsync(buffer, ct);
                frame.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await tunnel.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return;
            }
            var response = JsonSerializer.Deserialize<RelayResponse>(frame.ToArray(), Json);
            if (response is not null && tunnel.Pending.TryGetValue(response.Id, out var pending)) pending.TrySetResult(response);
        }
    }
}
