using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>La firma Ed25519 del challenge no verificó contra la pubkey registrada.</summary>
public sealed class InvalidSignatureException : Exception
{
    /// <summary>
    /// The message is fixed and carries no key or signature bytes.
    /// </summary>
    public InvalidSignatureException() : base("La firma Ed25519 del challenge de vault-unlock es inválida.") { }
}
