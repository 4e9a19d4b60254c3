using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>
/// El portal SUNAT cambió su estructura HTML o JS y los parsers heurísticos fallaron.
/// </summary>
public sealed class PortalChangedException : Exception
{
    /// <summary>
    /// Raised when the heuristic parsers fail, so it is distinct from bad credentials.
    /// </summary>
    public PortalChangedException(string message) : base(message) { }
}
