using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>El challenge venció por TTL antes de responderse. Generar uno nuevo con POST /vault/unlock/challenge.</summary>
public sealed class ChallengeExpiredException : Exception
{
    /// <summary>
    /// The message is fixed so clients can rely on it pointing to requesting a new challenge.
    /// </summary>
    public ChallengeExpiredException() : base("El challenge de vault-unlock expiró — solicitar uno nuevo con POST /vault/unlock/challenge.") { }
}
