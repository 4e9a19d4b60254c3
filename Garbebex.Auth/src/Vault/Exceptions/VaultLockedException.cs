/*
 * Exception for an operation attempted while the vault is locked; its message names the unlock
 * endpoint.
 */
using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Operación requiere vault unlocked.</summary>
public sealed class VaultLockedException : Exception
{
    public VaultLockedException() : base("Vault bloqueado — ejecutar POST /vault/unlock/passphrase primero.") { }
}
