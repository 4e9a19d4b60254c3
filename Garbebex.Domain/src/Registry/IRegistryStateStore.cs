/*
 * Stores registry state, which may be null, and records the registration time and the last
 * heartbeat with its status.
 */
namespace Garbebex.Domain.Registry;

public interface IRegistryStateStore
{
    Task<RegistryState?> GetAsync(CancellationToken cancellationToken);
    Task SetRegisteredAsync(DateTimeOffset registeredAt, CancellationToken cancellationToken);
    Task SetLastHeartbeatAsync(DateTimeOffset at, string status, CancellationToken cancellationToken);
}
