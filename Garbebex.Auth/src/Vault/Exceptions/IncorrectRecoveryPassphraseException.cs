using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Recovery passphrase no derivó una KEK que desellara el DEK.</summary>
public sealed class IncorrectRecoveryPassphraseException : Exception
{
    /// <summary>
    /// No detail is given, so the response does not reveal how the derivation failed.
    /// </summary>
    public IncorrectRecoveryPassphraseException() : base("Recovery passphrase incorrecta.") { }
}
