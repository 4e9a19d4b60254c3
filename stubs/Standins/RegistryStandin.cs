// Stand-in for the Registry that 002 Registry/RegistryHttpClient.cs calls (GARBEBEX_REGISTRY_ENDPOINT = {base}/registry):
// POST register, POST heartbeat, GET locate/{machineId}, with the X-API-Version header and an optional bearer token.
// Keeps registrations and heartbeats per machine id in memory.
using System.Collections.Concurrent;

namespace Garbebex.Stubs.Standins;

internal static class RegistryStandin
{
    private const string ApiVersionHeader = "X-API-Version";

    private sealed record Registration(string MachineId, string TunnelUrl, IReadOnlyList<string> LocalIps, string Version, string LicenseTier, DateTimeOffset RegisteredAt);
    private sealed record Heartbeat(string MachineId, string TunnelUrl, IReadOnlyList<string> LocalIps, string Version, int UsersOnline, DateTimeOffset Timestamp);
    private sealed record Machine(Registration Registration, Heartbeat? LastHeartbeat);

    private static readonly ConcurrentDictionary<string, Machine> Machines = new();

    public static void MapRegistry(this WebApplication app)
    {
        var group = app.MapGroup("/registry").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrEmpty(ctx.HttpContext.Request.Headers[ApiVersionHeader])
                ? Results.Json(new { error = "missing_api_version" }, statusCode: 400)
                : await next(ctx));

        group.MapPost("/register", (Registration r) =>
        {
            if (string.IsNullOrWhiteSpace(r.MachineId)) return Results.Json(new { error = "missing_machine_id" }, statusCode: 400);
            Machines.AddOrUpdate(r.MachineId, new Machine(r, null), (_, old) => old with { Registration = r });
            return Results.Json(new { machineId = r.MachineId, registeredAt = r.RegisteredAt });
        });

        group.MapPost("/heartbeat", (Heartbeat h) =>
        {
            if (string.IsNullOrWhiteSpace(h.MachineId) || !Machines.TryGetValue(h.MachineId, out var machine))
                return Results.Json(new { error = "not_registered" }, statusCode: 404);
            Machines[h.MachineId] = machine with { LastHeartbeat = h };
            return Results.Json(new { machineId = h.MachineId, receivedAt = h.Timestamp });
        });

        group.MapGet("/locate/{machineId}", (string machineId) =>
        {
            if (!Machines.TryGetValue(machineId, out var m)) return Results.NotFound(new { error = "not_found" });
            var hb = m.LastHeartbeat;
            return Results.Json(new
            {
                tunnelUrl = hb?.TunnelUrl ?? m.Registration.TunnelUrl,
                localIps = hb?.LocalIps ?? m.Registration.LocalIps,
                status = hb is null ? "registered" : "online",
                lastHeartbeatAt = hb?.Timestamp,
            });
        });
    }
}
