// Stand-in for the licensing worker (Cloudflare Worker) that 005 Licensing/CloudflareLicensingClient.cs calls:
// POST /licensing/issue, /enroll, /licensing/renew. It holds no key and issues nothing: every call is refused with the
// worker's JSON error body, so the server's licence stays unissued.
using System.Text.Json;

namespace Garbebex.Stubs.Standins;

internal static class LicensingWorkerStandin
{
    public static void MapLicensingWorker(this WebApplication app)
    {
        foreach (var path in new[] { "/licensing/issue", "/enroll", "/licensing/renew" })
        {
            app.MapPost(path, async (HttpRequest request) =>
            {
                JsonElement body;
                try { body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
                catch (JsonException) { return Results.Json(new { error = "invalid_request", message = "body is not JSON" }, statusCode: 400); }
                var machineId = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("machine_id", out var m) ? m.GetString() : null;
                return Results.Json(new
                {
                    error = "license_refused",
                    message = $"{path}: this licensing worker issues no licence (machine_id={machineId ?? "unknown"})",
                }, statusCode: 403);
            });
        }
    }
}
