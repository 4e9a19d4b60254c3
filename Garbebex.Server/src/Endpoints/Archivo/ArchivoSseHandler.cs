using System.Text.Json;
using System.Threading.Channels;
using StackExchange.Redis;

namespace Garbebex.Server.Endpoints.Archivo;

/// <summary>
/// Relay SSE de un canal Redis pub/sub: cada mensaje publicado sale como un evento <c>data:</c>.
/// Lo usan los streams del Archivo y de la bandeja SIRE.
/// </summary>
public static class ArchivoSseHandler
{
    /// <summary>
    /// Con <paramref name="type"/> sólo pasan los mensajes cuyo campo JSON <c>type</c> coincide.
    /// Termina cuando el cliente se desconecta; la suscripción se libera siempre.
    /// </summary>
    public static async Task StreamAsync(HttpContext httpCtx, string channel, string? type, ILogger logger, CancellationToken ct)
    {
        var redis = httpCtx.RequestServices.GetService<IConnectionMultiplexer>();
        if (redis is null)
        {
            await Results
                .Json(new { error = "sse_no_disponible", message = "Redis no está configurado" },
                      statusCode: StatusCodes.Status503ServiceUnavailable)
                .ExecuteAsync(httpCtx).ConfigureAwait(false);
            return;
        }

        // These headers must be set before the first body write, because that write sends them.
        httpCtx.Response.Headers.ContentType = "text/event-stream";
        httpCtx.Response.Headers.CacheControl = "no-cache";
        // nginx: no holdear el stream SSE en buffer.
        httpCtx.Response.Headers["X-Accel-Buffering"] = "no";

        var sub = redis.GetSubscriber();
        var redisChannel = RedisChannel.Literal(channel);
        // Subscribe before the preamble is written, so a message published after the client sees
        // ": connected" already lands in the queue.
        var queue = await sub.SubscribeAsync(redisChannel).ConfigureAwait(false);
        logger.LogDebug("sse_subscribed channel={Channel} type={Type}", channel, type);
        try
        {
            // Preámbulo inmediato: confirma la conexión al cliente.
            await httpCtx.Response.WriteAsync(": connected\n\n", ct).ConfigureAwait(false);
            await httpCtx.Response.Body.FlushAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                ChannelMessage msg;
                try
                {
                    msg = await queue.ReadAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (ChannelClosedException) { return; }

                var payload = msg.Message.ToString();
                if (!string.IsNullOrEmpty(type) && !HasType(payload, type)) continue;

                await httpCtx.Response.WriteAsync($"data: {payload}\n\n", ct).ConfigureAwait(false);
                await httpCtx.Response.Body.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on every exit path. Only this stream's queue is dropped: other clients of the
            // same channel keep their subscription.
            await queue.UnsubscribeAsync().ConfigureAwait(false);
            logger.LogDebug("sse_unsubscribed channel={Channel}", channel);
        }
    }

    private static bool HasType(string payload, string type)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var t)
                && t.ValueKind == JsonValueKind.String
                && string.Equals(t.GetString(), type, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
