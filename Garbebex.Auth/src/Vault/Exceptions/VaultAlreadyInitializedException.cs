using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Ya existe <c>vault.bin</c>; usar POST /vault/reseal para re-sellar.</summary>
public sealed class VaultAlreadyInitializedException : Exception
{
    /// <summary>
    /// Thrown instead of overwriting an existing vault.bin.
    /// </summary>
    public VaultAlreadyInitializedException() : base("Vault ya inicializado.") { }
}
