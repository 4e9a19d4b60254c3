using Garbebex.Auth.Models;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

/// <summary>
/// Authentication service wrapping identity verification + session management + 2FA.
/// All implementations must be idempotent and side-effect free beyond DB writes specified per method.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Verify (email, password). On success, return a session token JWT and user. On failure, return 401 with code.
    /// </summary>
    Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Create the applicant owner identity + register the first company SOL in one atomic premium transaction.
    /// </summary>
    Task<SignupResult> SignupOwnerAsync(SignupOwnerRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// OAuth signup creates a GARBEBEX user and atomically opens the canonical premium NICA 30-day review runway.
    /// There is no credit/free-plan magic in the Auth owner; credits belong to contador usage (/clientes/info).
    /// </summary>
    Task<Garbebex.Auth.OAuth.OAuthSignupResult> SignupOwnerViaOAuthAsync(Garbebex.Auth.OAuth.GarbebexOauthClaims claims, CancellationToken cancellationToken);

    /// <summary>
    /// Link an existing GARBEBEX user to an OAuth identity (e.g., user logs in with email/password
    /// then connects Google to an existing account).
    /// </summary>
    Task<User> LinkOAuthAsync(Guid userId, Garbebex.Auth.OAuth.GarbebexOauthClaims claims, CancellationToken cancellationToken);

    /// <summary>
    /// Create a session for a user authenticated via OAuth (no password required).
    /// </summary>
    Task<LoginSuccess> CreateOAuthSessionAsync(User user, CancellationToken cancellationToken);

    /// <summary>
    /// Logout the supplied session. Idempotent: returns Success even if session already revoked.
    /// </summary>
    Task LogoutAsync(Guid sessionId, CancellationToken cancellationToken);

    /// <summary>
    /// Resolve the user attached to a session. 401 if session invalid or revoked.
    /// </summary>
    Task<User> GetCurrentUserAsync(Guid sessionId, CancellationToken cancellationToken);

    /// <summary>
    /// Register or re-register a mobile device. Idempotent: re-uses device with the same id.
    /// </summary>
    Task<MobileDevice> RegisterDeviceAsync(DeviceRegisterRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Verify a 2FA code against a user. Returns true on success.
    /// </summary>
    Task<bool> Verify2FAAsync(Verify2FaRequest request, CancellationToken cancellationToken);
}
