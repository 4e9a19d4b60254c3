using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Reseal invocado en equipo sin TPM disponible — el vault ya está en modo passphrase-only.</summary>
public sealed class TpmUnavailableForResealException : Exception
{
    public string TpmStatus { get; }
    /// <summary>
    /// The status string is shown as given, so it must already be safe to put in a message.
    /// </summary>
    public TpmUnavailableForResealException(string tpmStatus)
        : base($"TPM no disponible para re-sellar el vault (status={tpmStatus}).")
        => TpmStatus = tpmStatus;
}
