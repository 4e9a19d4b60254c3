// Stand-in for Firebase Cloud Messaging HTTP v1 called by the server's FcmHttpV1Sender (Fcm:BaseUrl = {base}/fcm):
// POST /v1/projects/{project}/messages:send. Keeps the messages it receives per device token; a tester lists them with
// GET /fcm/messages?token=<push token> (all tokens without the query).
using System.Collections.Concurrent;
using System.Text.Json;

namespace Garbebex.Stubs.Standins;

internal static class FcmStandin
{
    private sealed record Received(string Name, string Project, JsonElement Message, DateTimeOffset ReceivedAt);

    private static readonly ConcurrentDictionary<string, ConcurrentQueue<Received>> ByToken = new();

    public static void MapFcm(this WebApplication app)
    {
        app.MapPost("/fcm/v1/projects/{project}/messages:send", (string project, JsonElement body) =>
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("message", out var message)
                || message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("token", out var t)
                || t.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(t.GetString()))
                return Results.Json(new { error = new { code = 400, message = "message.token is required", status = "INVALID_ARGUMENT" } }, statusCode: 400);

            var name = $"projects/{project}/messages/{Guid.NewGuid():N}";
            ByToken.GetOrAdd(t.GetString()!, _ => new()).Enqueue(new Received(name, project, message.Clone(), DateTimeOffset.UtcNow));
            return Results.Json(new { name });
        });

        app.MapGet("/fcm/messages", (string? token) => token is null
            ? Results.Json(ByToken.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray()))
            : Results.Json(ByToken.TryGetValue(token, out var q) ? q.ToArray() : []));
    }
}
