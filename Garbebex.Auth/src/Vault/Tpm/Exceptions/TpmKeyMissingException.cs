using System;

namespace Garbebex.Auth.Vault.Tpm.Exceptions;

/// <summary>
/// El provider NCrypt no encontró la clave por nombre (cambió el TPM, perdió la cuenta del
/// usuario, etc.).
/// </summary>
public sealed class TpmKeyMissingException : Exception
{
    /// <summary>
    /// Callers should map this type to recovery; the message is free text and should not be parsed.
    /// </summary>
    public TpmKeyMissingException(string message) : base(message) { }
    public TpmKeyMissingException(string message, Exception innerException) : base(message, innerException) { }
}
