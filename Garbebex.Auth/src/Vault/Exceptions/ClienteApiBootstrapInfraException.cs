using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>El back_office cloud rechazó o falló el bootstrap del API en la nube (5xx).</summary>
public sealed class ClienteApiBootstrapInfraException : Exception
{
    /// <summary>
    /// The inner overload keeps the transport failure for diagnostics while callers handle a single
    /// type.
    /// </summary>
    public ClienteApiBootstrapInfraException(string message) : base(message) { }
    public ClienteApiBootstrapInfraException(string message, Exception inner) : base(message, inner) { }
}
