/*
 * Immutable record of a tunnel URL, local IPs and status text, with a last heartbeat time that may
 * be null.
 */
namespace Garbebex.Domain.Registry;

public sealed record LocateResponse(
    string TunnelUrl,
    IReadOnlyList<string> LocalIps,
    string Status,
    DateTimeOffset? LastHeartbeatAt);
