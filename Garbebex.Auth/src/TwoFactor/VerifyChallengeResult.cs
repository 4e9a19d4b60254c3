namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Outcome of <see cref="IMobileAuthService.VerifyChallengeAsync"/>.
/// </summary>
public abstract record VerifyChallengeResult
{
    /// <summary>
    /// The private protected constructor restricts derivation to the nested records in this
    /// assembly. Callers switching on the result can rely on this list being the complete set of
    /// refusal reasons. Adding a case means every such switch must handle it, or the new outcome
    /// falls through to a default branch.
    /// </summary>
    private protected VerifyChallengeResult() {} // sealed hierarchy

    /// <summary>Signature valid; challenge resolved with the given status.</summary>
    public sealed record Success(string Status) : VerifyChallengeResult;

    /// <summary>Challenge not found.</summary>
    public sealed record ChallengeNotFound() : VerifyChallengeResult;

    /// <summary>Challenge has expired.</summary>
    public sealed record ChallengeExpired() : VerifyChallengeResult;

    /// <summary>Challenge is no longer pending.</summary>
    public sealed record AlreadyResolved(string CurrentStatus) : VerifyChallengeResult;

    /// <summary>The challenge's target device was not found.</summary>
    public sealed record DeviceNotFound() : VerifyChallengeResult;

    /// <summary>The device does not belong to the responding user.</summary>
    public sealed record DeviceUserMismatch() : VerifyChallengeResult;

    /// <summary>Signature verification failed.</summary>
    public sealed record InvalidSignature() : VerifyChallengeResult;

    /// <summary>Timestamp is outside the allowed clock skew.</summary>
    public sealed record TimestampOutOfSkew() : VerifyChallengeResult;

    /// <summary>
    /// The device requires biometric verification for the operation but the
    /// response was not biometrically verified.
    /// </summary>
    public sealed record BiometricRequired(string Operation) : VerifyChallengeResult;
}
