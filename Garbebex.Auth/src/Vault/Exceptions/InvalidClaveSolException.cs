using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>La Clave SOL recibida es inválida o el portal la rechazó.</summary>
public sealed class InvalidClaveSolException : Exception
{
    public string Ruc { get; }
    /// <summary>
    /// The RUC is kept so handlers can report which taxpayer failed without parsing the message.
    /// </summary>
    public InvalidClaveSolException(string ruc) : base($"Clave SOL inválida para RUC {ruc}") => Ruc = ruc;
}
