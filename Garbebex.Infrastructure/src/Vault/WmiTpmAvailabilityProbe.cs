using Garbebex.Auth.Vault;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Vault;

/// <summary>
/// STUB: siempre devuelve "not_probed" como si el TPM no estuviera disponible,
/// sin consultar el hardware.
/// </summary>
public sealed class WmiTpmAvailabilityProbe : ITpmAvailabilityProbe
{
    private readonly ILogger<WmiTpmAvailabilityProbe> _logger;

    public WmiTpmAvailabilityProbe(ILogger<WmiTpmAvailabilityProbe> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public VaultTpmInfo Probe()
    {
        // Availability is never queried; every call returns the same result.
        _logger.LogDebug("TPM probe stub (STORY-0020). Real detection en STORY-0022.");
        // Available is always false and Status is "not_probed", with no provider name.
        return new VaultTpmInfo(
            Available: false,
            Status: "not_probed",
            ProviderName: null);
    }
}
