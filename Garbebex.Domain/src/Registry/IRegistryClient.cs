/*
 * Sends registration and heartbeat payloads to a registry, and looks up a machine id, which may
 * return null.
 */
namespace Garbebex.Domain.Registry;

public interface IRegistryClient
{
    Task RegisterAsync(RegistrationPayload payload, CancellationToken cancellationToken);
    Task HeartbeatAsync(HeartbeatPayload payload, CancellationToken cancellationToken);
    Task<LocateResponse?> LocateAsync(string machineId, CancellationToken cancellationToken);
}
