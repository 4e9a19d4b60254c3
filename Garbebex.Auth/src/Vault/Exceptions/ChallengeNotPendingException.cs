/*
 * Exception for a vault-unlock challenge that is no longer PENDING, carrying the status it was
 * found in.
 */
using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>Challenge en estado terminal (ya aprobado/rechazado/expirado).</summary>
public sealed class ChallengeNotPendingException : Exception
{
    /// <summary>
    /// The status is stored as passed and also quoted in the message.
    /// </summary>
    public string CurrentStatus { get; }

    public ChallengeNotPendingException(string currentStatus)
        : base($"El challenge de vault-unlock ya no está PENDING (estado actual: '{currentStatus}').")
    {
        CurrentStatus = currentStatus;
    }
}
