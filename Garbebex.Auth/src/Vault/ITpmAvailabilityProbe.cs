/*
 * Returns a VaultTpmInfo from a synchronous Probe call with no cancellation.
 */
namespace Garbebex.Auth.Vault;

public interface ITpmAvailabilityProbe
{
    VaultTpmInfo Probe();
}
