/*
 * Seals payloads under a PCR policy and unseals them, reads PCR values, deletes sealed keys, and
 * probes TPM capability.
 */
namespace Garbebex.Auth.Vault.Tpm;

public interface ITpmSealProvider
{
    Task<TpmCapability> ProbeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// pcrPolicy has the same index-to-bytes shape that ReadPcrValuesAsync returns, so values read
    /// there can be passed in here.
    /// </summary>
    Task<byte[]> SealAsync(byte[] payload, IReadOnlyDictionary<int, byte[]> pcrPolicy, CancellationToken cancellationToken);

    Task<byte[]> UnsealAsync(byte[] sealedBlob, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<int, byte[]>> ReadPcrValuesAsync(int[] pcrIndices, CancellationToken cancellationToken);

    Task DeleteSealedKeyAsync(byte[] sealedBlob, CancellationToken cancellationToken);
}

public enum TpmCapabilityStatus
{
    Available,
    NotPresent,
    Disabled,
    Version10,
    ProviderUnavailable
}
