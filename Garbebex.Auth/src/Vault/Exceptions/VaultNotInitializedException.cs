using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>El archivo <c>vault.bin</c> no existe; el wizard paso 1 lo crea.</summary>
public sealed class VaultNotInitializedException : Exception
{
    /// <summary>
    /// Separate from locked so the client knows to run init, not unlock.
    /// </summary>
    public VaultNotInitializedException() : base("Vault no inicializado — ejecutar POST /vault/init primero.") { }
}
