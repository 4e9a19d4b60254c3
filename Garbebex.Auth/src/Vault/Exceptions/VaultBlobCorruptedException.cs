using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>vault.bin ilegible: wrap_version inválido, HMAC inválido o ciphertext truncado.</summary>
public sealed class VaultBlobCorruptedException : Exception
{
    /// <summary>
    /// One type covers bad version, HMAC failure and truncation; the inner overload keeps the
    /// cause.
    /// </summary>
    public VaultBlobCorruptedException(string message) : base(message) { }
    public VaultBlobCorruptedException(string message, Exception innerException) : base(message, innerException) { }
}
