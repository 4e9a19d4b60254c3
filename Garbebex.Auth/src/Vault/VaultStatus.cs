/*
 * Vault states with explicit int values from 0 to 4.
 */
namespace Garbebex.Auth.Vault;

public enum VaultStatus
{
    Uninitialized = 0,
    Locked = 1,
    Ok = 2,
    TpmFailed = 3,
    Corrupted = 4
}
