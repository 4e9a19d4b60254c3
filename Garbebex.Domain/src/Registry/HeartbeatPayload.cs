/*
 * Immutable record of a machine's tunnel URL, local IPs, version, online user count and timestamp.
 */
namespace Garbebex.Domain.Registry;

public sealed record HeartbeatPayload(
    string MachineId,
    string TunnelUrl,
    IReadOnlyList<string> LocalIps,
    string Version,
    int UsersOnline,
    DateTimeOffset Timestamp);
