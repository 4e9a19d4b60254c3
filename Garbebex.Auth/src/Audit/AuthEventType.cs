/*
 * Holds the fixed set of audit event type strings stored in auth_events.event_type, plus a small
 * holder for the client IP and User-Agent of the current request. The string constants are what
 * gets persisted. The All list gathers every one of them so code can enumerate or check the
 * catalogue. AuditContext starts with both values null, and they change only when Capture is
 * called.
 */
namespace Garbebex.Auth.Audit;

/// <summary>
/// Catálogo cerrado de tipos de evento para <c>auth_events.event_type</c>.
/// </summary>
public static class AuthEventType
{
    public const string SIGNUP_OWNER               = "SIGNUP_OWNER";
    public const string LOGIN_SUCCESS              = "LOGIN_SUCCESS";
    public const string LOGIN_FAILED               = "LOGIN_FAILED";
    public const string LOGIN_RATE_LIMITED         = "LOGIN_RATE_LIMITED";
    public const string LOGOUT                     = "LOGOUT";
    public const string SESSION_REVOKED            = "SESSION_REVOKED";
    public const string SESSION_EXPIRED            = "SESSION_EXPIRED";
    public const string DEVICE_REGISTERED          = "DEVICE_REGISTERED";
    public const string DEVICE_REMOVED             = "DEVICE_REMOVED";
    /// <summary>
    /// The C# names use a TwoFA prefix because identifiers cannot begin with a digit, but the
    /// stored values start with "2FA_", so any string comparison must use the value rather than the
    /// name.
    /// </summary>
    public const string TwoFA_CHALLENGE_ISSUED     = "2FA_CHALLENGE_ISSUED";
    public const string TwoFA_CONFIRMED            = "2FA_CONFIRMED";
    public const string TwoFA_REJECTED             = "2FA_REJECTED";
    public const string TwoFA_EXPIRED              = "2FA_EXPIRED";
    public const string TwoFA_INVALID_SIGNATURE    = "2FA_INVALID_SIGNATURE";
    public const string OAUTH_GOOGLE_LINK          = "OAUTH_GOOGLE_LINK";
    public const string OAUTH_GOOGLE_SIGNUP        = "OAUTH_GOOGLE_SIGNUP";
    public const string PASSWORD_CHANGED           = "PASSWORD_CHANGED";
    public const string PASSWORD_REHASHED_BACKGROUND = "PASSWORD_REHASHED_BACKGROUND";
    public const string LICENSING_ISSUED           = "LICENSING_ISSUED";
    public const string LICENSING_RENEWED          = "LICENSING_RENEWED";
    public const string LICENSING_GRACE_ENTERED    = "LICENSING_GRACE_ENTERED";
    public const string LICENSING_GRACE_EXPIRED    = "LICENSING_GRACE_EXPIRED";
    public const string LICENSING_WORKER_UNREACHABLE = "LICENSING_WORKER_UNREACHABLE";
    public const string ACCOUNT_LOCKED             = "ACCOUNT_LOCKED";
    public const string ACCOUNT_UNLOCKED           = "ACCOUNT_UNLOCKED";
    public const string AUDIT_CHAIN_RESET          = "AUDIT_CHAIN_RESET";

    /// <summary>
    /// This list has to be kept in step by hand: a new constant that is not added here is invisible
    /// to anything that enumerates All, even though it can still be written.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        SIGNUP_OWNER, LOGIN_SUCCESS, LOGIN_FAILED, LOGIN_RATE_LIMITED, LOGOUT,
        SESSION_REVOKED, SESSION_EXPIRED, DEVICE_REGISTERED, DEVICE_REMOVED,
        TwoFA_CHALLENGE_ISSUED, TwoFA_CONFIRMED, TwoFA_REJECTED, TwoFA_EXPIRED,
        TwoFA_INVALID_SIGNATURE,
        OAUTH_GOOGLE_LINK, OAUTH_GOOGLE_SIGNUP,
        PASSWORD_CHANGED, PASSWORD_REHASHED_BACKGROUND,
        LICENSING_ISSUED, LICENSING_RENEWED, LICENSING_GRACE_ENTERED,
        LICENSING_GRACE_EXPIRED, LICENSING_WORKER_UNREACHABLE,
        ACCOUNT_LOCKED, ACCOUNT_UNLOCKED, AUDIT_CHAIN_RESET,
    };
}

/// <summary>
/// Implementación por defecto de <see cref="IAuditContext"/>: guarda la IP y el
/// User-Agent capturados para la request actual.
/// </summary>
public sealed class AuditContext : IAuditContext
{
    /// <summary>
    /// Stays null until Capture runs, and null is also a valid captured value when the caller has
    /// no IP.
    /// </summary>
    public string? IpAddress { get; private set; }
    public string? UserAgent { get; private set; }

    /// <summary>
    /// Each call replaces both values together, so a later call with null arguments clears anything
    /// captured earlier.
    /// </summary>
    public void Capture(string? ipAddress, string? userAgent)
    {
        IpAddress = ipAddress;
        UserAgent = userAgent;
    }
}
