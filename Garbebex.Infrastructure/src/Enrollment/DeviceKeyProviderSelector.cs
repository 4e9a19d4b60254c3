using System.Runtime.Versioning;
using Garbebex.Auth.Enrollment;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Enrollment;

/// <summary>
/// Selector runtime: si estamos sobre Windows intenta <see cref="CngDeviceKeyProvider"/> con
/// <c>Microsoft Platform Crypto Provider</c>. Si falla (no TPM, CNG API
/// deshabilitada, permisos insuficientes), cae a <see cref="SoftwareDeviceKeyProvider"/> y registra
/// el motivo. En Linux/macOS usa directamente el software provider.
/// </summary>
public sealed class DeviceKeyProviderSelector : IDeviceKeyProvider
{
    /// <summary>Nombre persistido de la clave de dispositivo en el almacén CNG.</summary>
    private const string DeviceKeyName = "Garbebex.DeviceKey";

    private readonly SoftwareDeviceKeyProvider _software;
    private readonly ILogger<DeviceKeyProviderSelector> _logger;

    /// <summary>Constructor.</summary>
    public DeviceKeyProviderSelector(
        SoftwareDeviceKeyProvider software,
        ILogger<DeviceKeyProviderSelector> logger)
    {
        _software = software ?? throw new ArgumentNullException(nameof(software));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<IDeviceKey> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        // The CNG path is tried only on Windows; on any other platform the software provider is
        // used directly.
        if (OperatingSystem.IsWindows())
        {
            var tpm = await TryTpmAsync(cancellationToken).ConfigureAwait(false);
            if (tpm is not null) return tpm;
        }

        _logger.LogInformation("device_key_using_software_fallback");
        return await _software.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The CNG provider is built on each call with no caching, so every call repeats the existence
    /// check or creation in the platform store.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<IDeviceKey?> TryTpmAsync(CancellationToken cancellationToken)
    {
        // Provider "Microsoft Platform Crypto Provider" = TPM 2.0 vía CNG. Si la máquina no
        // tiene TPM, la creación de la clave lanza CryptographicException y detectamos fallback.
        var cngProvider = new CngDeviceKeyProvider(
            System.Security.Cryptography.CngProvider.MicrosoftPlatformCryptoProvider,
            DeviceKeyName,
            machineKey: true,
            _logger);

        // Any exception counts as "unavailable", including cancellation, so a cancelled token also
        // falls through to the software provider.
        try
        {
            var key = await cngProvider.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("device_key_using_tpm");
            return key;
        }
        catch (Exception ex)
        {
            // The exception is logged together with the warning, so the reason for falling back to
            // software stays visible.
            _logger.LogWarning(ex, "device_key_tpm_unavailable — usando fallback software");
            return null;
        }
    }
}
