/*
 * Vault unlock runs in two steps: create a challenge for a device, then verify a signature against
 * that challenge's id.
 */
namespace Garbebex.Auth.Vault;

public interface IVaultUnlockService
{
    Task<Models.Vault.VaultUnlockChallengeResponse> CreateChallengeAsync(Guid deviceId, string? ipAddress, string? userAgent, CancellationToken ct);
    Task<Models.Vault.VaultUnlockVerifyResponse> VerifyAndUnlockAsync(Guid challengeId, byte[] signature, CancellationToken ct);
}
