using Garbebex.Auth.Vault.Tpm;

namespace Garbebex.Infrastructure.Vault.Tpm;

/// <summary>
/// Fallback del TPM seal provider que siempre reporta "no available".
///
/// Las operaciones de seal/unseal/PCRs lanzan
/// <see cref="PlatformNotSupportedException"/> — el caller tiene que verificar
/// la probe ANTES y, si el TPM queda indisponible, seguir sin TPM.
/// </summary>
public sealed class UnavailableTpmSealProvider : ITpmSealProvider
{
    public Task<TpmCapability> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The probe always reports NotPresent, which callers such as TryTpmUnsealAsync use to
        // skip unseal.
        return Task.FromResult(TpmCapability.Unavailable(TpmCapabilityStatus.NotPresent));
    }

    public Task<byte[]> SealAsync(byte[] payload, IReadOnlyDictionary<int, byte[]> pcrPolicy, CancellationToken cancellationToken)
    {
        // Seal, unseal and PCR reads throw synchronously rather than returning a faulted task, so
        // callers that do not probe first get the exception at the call.
        throw new PlatformNotSupportedException(
            "TPM seal no disponible: este host no es Windows o el TPM no está presente.");
    }

    public Task<byte[]> UnsealAsync(byte[] sealedBlob, CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException(
            "TPM unseal no disponible: este host no es Windows o el TPM no está presente.");
    }

    public Task<IReadOnlyDictionary<int, byte[]>> ReadPcrValuesAsync(int[] pcrIndices, CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException(
            "Lectura de PCRs no disponible: este host no es Windows o el TPM no está presente.");
    }

    /// <summary>
    /// Deleting a sealed key succeeds as a no-op, since nothing was ever sealed by this provider;
    /// only cancellation can make it fail.
    /// </summary>
    public Task DeleteSealedKeyAsync(byte[] sealedBlob, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
