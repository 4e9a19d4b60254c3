namespace Garbebex.Auth.Models.Vault;

/// <summary>
/// Result of verifying a vault unlock. Status is either "unlocked" or "requires_passphrase";
/// TpmUsed indicates whether a TPM was used for the unlock.
/// </summary>
public sealed record VaultUnlockVerifyResponse(string Status, bool TpmUsed)
{
    /// <summary>
    /// Wire values for Status; callers compare against these exact lowercase strings.
    /// </summary>
    public const string StatusUnlocked = "unlocked";
    public const string StatusRequiresPassphrase = "requires_passphrase";
}
