namespace Garbebex.Auth.Audit.HashChain;

/// <summary>
/// Verification result returned by IAuthAuditService.Verify(). Carries enough
/// forensic detail to pinpoint tamper without leaking the secret (the consumer
/// must supply the secret again to re-verify).
/// </summary>
public sealed record HashChainVerification(
    bool Valid,
    long TotalChecked,
    long? BrokenAt = null,
    string? ExpectedHash = null,
    string? ActualHash = null,
    long ElapsedMs = 0);
