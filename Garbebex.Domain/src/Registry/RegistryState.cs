/*
 * Immutable record of registration time, last heartbeat time and last heartbeat status, each of
 * which may be null.
 */
namespace Garbebex.Domain.Registry;

public sealed record RegistryState(
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastHeartbeatAt,
    string? LastHeartbeatStatus);
