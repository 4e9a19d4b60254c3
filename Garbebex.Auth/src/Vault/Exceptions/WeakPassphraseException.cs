using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Passphrase de recovery no cumple entropía mínima.</summary>
public sealed class WeakPassphraseException : Exception
{
    public string Reason { get; }
    /// <summary>
    /// A null reason becomes empty so Reason is never null, though the message still shows nothing
    /// after the colon.
    /// </summary>
    public WeakPassphraseException(string reason) : base($"Passphrase débil: {reason}") { Reason = reason ?? string.Empty; }
}
