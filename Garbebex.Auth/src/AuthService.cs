/*
 * Authenticates users and manages their sessions: password login, first-owner signup by password
 * or by Google claims, linking a Google identity to an existing user, OAuth session creation,
 * logout, and resolving the user behind a session id. Each flow works through the injected user,
 * session and study repositories and takes its timestamps from the injected clock. Most flows end
 * by appending an AuthEvent whose IP and user agent come from the shared audit context.
 * Session-issuing paths persist the Session first and then hand the stored copy to the JWT
 * service. Logs carry emails only through MaskEmail, and audit payloads are serialized to JSON and
 * passed through PiiRedactionFormatter.Redact.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Crypto;
using Garbebex.Auth.Exceptions;
using Garbebex.Auth.Jwt;
using Garbebex.Auth.Models;
using Garbebex.Auth.OAuth;
using Garbebex.Auth.Validation;
using Garbebex.Domain.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth;

/// <summary>
/// Implementación de <see cref="IAuthService"/>. El flujo
/// cubierto son <see cref="LoginAsync"/>, <see cref="LogoutAsync"/>,
/// <see cref="GetCurrentUserAsync"/>. <see cref="RegisterDeviceAsync"/> y
/// <see cref="Verify2FAAsync"/> quedan reservados para el Device Flow 2FA.
/// </summary>
public sealed class AuthService : IAuthService
{
    internal const string NotImplementedMessage =
        "Implementado en STORY-0018 (Device Flow 2FA).";

    private readonly IUserRepository _users;
    private readonly ISessionRepository _sessions;
    private readonly IStudyInfoRepository _studies;
    private readonly IPasswordHasher _hasher;
    private readonly IJwtService _jwt;
    /// <summary>
    /// Read through CurrentValue at each login or OAuth session, so a change to the configured
    /// session durations applies to the next session created without rebuilding this service.
    /// </summary>
    private readonly IOptionsMonitor<JwtOptions> _jwtOptions;
    /// <summary>
    /// Every timestamp here comes from this clock: session expiry, CreatedAt and the expiry check
    /// in GetCurrentUserAsync. Substituting it therefore controls all of them together.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly IAuthAuditLog _audit;
    /// <summary>
    /// Supplies the IP address and user agent copied into each audit event, except the background
    /// rehash event, which sets neither.
    /// </summary>
    private readonly IAuditContext _auditContext;
    private readonly ILogger<AuthService> _logger;

    public AuthService(
        IUserRepository users,
        ISessionRepository sessions,
        IStudyInfoRepository studies,
        IPasswordHasher hasher,
        IJwtService jwt,
        IOptionsMonitor<JwtOptions> jwtOptions,
        TimeProvider time,
        IAuthAuditLog audit,
        IAuditContext auditContext,
        ILogger<AuthService> logger)
    {
        // Each dependency is checked in turn; a null one throws ArgumentNullException naming that
        // parameter, so no instance is created with a missing collaborator.
        _users = users ?? throw new ArgumentNullException(nameof(users));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _studies = studies ?? throw new ArgumentNullException(nameof(studies));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _jwt = jwt ?? throw new ArgumentNullException(nameof(jwt));
        _jwtOptions = jwtOptions ?? throw new ArgumentNullException(nameof(jwtOptions));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _auditContext = auditContext ?? throw new ArgumentNullException(nameof(auditContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Login de email + contraseña. Nunca loggea el
    /// valor de <c>password</c> ni el JWT emitido. Audita <c>LOGIN_SUCCESS</c> o
    /// <c>LOGIN_FAILED</c>.
    /// </summary>
    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Normalized once and reused for the duration choice, the session row, logs and audit
        // payloads; null or any unrecognized value becomes "desktop".
        var deviceKind = NormalizeDeviceKind(request.DeviceKind);
        // Masked once up front because every failure branch below logs it.
        var emailMasked = MaskEmail(request.Email);

        // The checks below run in a fixed order and return at the first failure: missing user,
        // inactive account, no password hash, wrong password. Each branch logs the masked email,
        // audits LOGIN_FAILED with the same reason code and returns that code; only the
        // user_not_found branch audits a null user id.
        var user = await _users.FindByEmailAsync(request.Email, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            _logger.LogInformation(
                "login_failed email={EmailMasked} reason=user_not_found device={Device}",
                emailMasked, deviceKind);
            await AuditLoginFailureAsync(null, request.Email, "user_not_found", deviceKind, cancellationToken).ConfigureAwait(false);
            return LoginResult.Failure("user_not_found");
        }

        if (!user.IsActive)
        {
            _logger.LogInformation(
                "login_failed email={EmailMasked} reason=account_inactive device={Device}",
                emailMasked, deviceKind);
            await AuditLoginFailureAsync(user.Id, request.Email, "account_inactive", deviceKind, cancellationToken).ConfigureAwait(false);
            return LoginResult.Failure("account_inactive");
        }

        // Usuario OAuth-only (PasswordHash NULL) → no puede hacer login con password.
        if (string.IsNullOrEmpty(user.PasswordHash))
        {
            _logger.LogInformation(
                "login_failed email={EmailMasked} reason=oauth_only_user device={Device}",
                emailMasked, deviceKind);
            await AuditLoginFailureAsync(user.Id, request.Email, "oauth_only_user", deviceKind, cancellationToken).ConfigureAwait(false);
            return LoginResult.Failure("oauth_only_user");
        }

        // Reached only with a non-empty stored hash, so the hasher always has something to verify
        // against.
        var verified = _hasher.Verify(request.Password, user.PasswordHash);
        if (!verified)
        {
            _logger.LogInformation(
                "login_failed email={EmailMasked} reason=invalid_password device={Device}",
                emailMasked, deviceKind);
            await AuditLoginFailureAsync(user.Id, request.Email, "invalid_password", deviceKind, cancellationToken).ConfigureAwait(false);
            return LoginResult.Failure("invalid_password");
        }

        // Only "mobile" gets the mobile duration; "web" and "desktop" both get the desktop one.
        // For example, a request with DeviceKind null becomes "desktop" and expires at now plus
        // SessionDurationDesktop.
        var opts = _jwtOptions.CurrentValue;
        var duration = deviceKind == "mobile"
            ? opts.SessionDurationMobile
            : opts.SessionDurationDesktop;

        var now = _time.GetUtcNow();
        // SessionTokenHash is left empty and DeviceName null. From here on, the Id and ExpiresAt
        // come from the repository's returned copy, not from this object.
        var session = new Session
        {
            UserId = user.Id,
            DeviceKind = deviceKind,
            DeviceName = null,
            ExpiresAt = now.Add(duration),
            SessionTokenHash = string.Empty,
        };

        // Persisting must come before Issue, because the JWT is built from the stored session and
        // the login result returns that session's Id and ExpiresAt.
        var persisted = await _sessions.CreateAsync(session, cancellationToken).ConfigureAwait(false);
        var jwt = _jwt.Issue(persisted, user);

        // NUNCA loggear el JWT, ni una versión
        // truncada del mismo. Sólo el id de la sesión y el user.
        _logger.LogInformation(
            "login_ok user_id={UserId} session_id={SessionId} device={Device}",
            user.Id, persisted.Id, deviceKind);

        // The success event records the session id along with the user, unlike the failure events,
        // which carry only the user id when one is known.
        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "LOGIN_SUCCESS",
            UserId = user.Id,
            SessionId = persisted.Id,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(new
            {
                email = user.Email,
                deviceKind,
            })),
        }, cancellationToken).ConfigureAwait(false);

        // Si el hash usa params legacy, rehashear en background
        // (tras emitir el login) con los params actuales.
        if (_hasher.NeedsRehash(user.PasswordHash))
        {
            // The returned task is discarded, so the login result does not wait for rehashing.
            // RehashInBackground catches its own exceptions, and it needs the plaintext password
            // because a new hash can only be derived from it.
            _ = RehashInBackground(user, request.Password);
        }

        // The summary copies only id, email, name, role and creation time, so the password hash is
        // not part of the login result.
        var summary = new UserSummary(user.Id, user.Email, user.Nombre, user.Role, user.CreatedAt);
        return LoginResult.Success(
            jwt: jwt,
            sessionId: persisted.Id,
            expiresAt: persisted.ExpiresAt,
            user: summary,
            requires2Fa: false);
    }

    /// <summary>
    /// Primer signup de un OWNER: valida input, comprueba singleton,
    /// crea la fila en <c>users</c> y el <c>StudyInfo</c> "fundador". Audita
    /// <c>SIGNUP_OWNER</c>. Nunca loggea la contraseña ni el hash.
    /// </summary>
    public async Task<SignupResult> SignupOwnerAsync(SignupOwnerRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Validation runs on the raw request before the owner check, so a malformed request gets
        // field errors even when an owner already exists. Only the failing field names are logged,
        // not their values.
        var errors = SignupOwnerValidator.Validate(request);
        if (errors.Count > 0)
        {
            _logger.LogInformation(
                "signup_validation_failed fields={Fields}",
                string.Join(",", errors.Keys));
            return SignupResult.ValidationFailure(errors);
        }

        // Any existing OWNER rejects the request with owner_already_exists before anything is
        // hashed or written.
        var ownerExists = await _users.AnyOwnerExistsAsync(cancellationToken).ConfigureAwait(false);
        if (ownerExists)
        {
            _logger.LogInformation(
                "signup_rejected reason=owner_already_exists email={EmailMasked}",
                MaskEmail(request.Email));
            return SignupResult.Failure("owner_already_exists");
        }

        // Trimming happens after validation, so the stored values are trimmed even though the
        // validator saw the untrimmed input.
        var email = request.Email.Trim();
        var nombre = request.Nombre.Trim();
        var nombreEstudio = request.NombreEstudio.Trim();

        var passwordHash = _hasher.Hash(request.Password);

        // The id is generated here rather than read back from the repository, so user.Id is
        // available for the log, audit event and result without another query.
        var user = new User
        {
            Id = Guid.NewGuid(),
            Email = email,
            Nombre = nombre,
            PasswordHash = passwordHash,
            Role = Domain.UserRole.OWNER,
            IsActive = true,
            CreatedAt = _time.GetUtcNow(),
        };

        try
        {
            await _users.CreateAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (DuplicateEmailException)
        {
            // Race entre dos signup concurrentes para el mismo email. Devolvemos
            // owner_already_exists igual (no distinguimos: defensiva bajo fuga de email).
            _logger.LogWarning("signup_duplicate_email email={EmailMasked} — tratado como owner_already_exists", MaskEmail(email));
            return SignupResult.Failure("owner_already_exists");
        }

        // Siempre creamos StudyInfo en el signup OWNER: se crea un único StudyInfo
        // y queda enlazado al owner implícitamente (1 estudio = 1 OWNER).
        // RUC: el OWNER puede cargar el RUC más adelante desde Configuración; el
        // signup queda mínimo viable.
        var study = await _studies.CreateAsync(new StudyInfo
        {
            Nombre = nombreEstudio,
        }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "signup_ok user_id={UserId} email={EmailMasked} estudio={Estudio}",
            user.Id, MaskEmail(email), study.Nombre);

        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "SIGNUP_OWNER",
            UserId = user.Id,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(new
            {
                email,
                nombreEstudio = study.Nombre,
            })),
        }, cancellationToken).ConfigureAwait(false);

        // The study name in the result and audit payload is read from the created StudyInfo, not
        // from the request.
        return SignupResult.Success(userId: user.Id, nombreEstudio: study.Nombre);
    }

    /// <summary>
    /// Crea OWNER desde claims verificados de Google. Single-tenant: si ya existe
    /// cualquier OWNER, rechaza con <see cref="OAuthSignupResult.OnlyInvitedUsersCanJoin"/>.
    /// </summary>
    public async Task<OAuthSignupResult> SignupOwnerViaOAuthAsync(GarbebexOauthClaims claims, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claims);

        // Unlike password signup, there is no field validation step; the claims are used as given
        // apart from trimming and the name fallback.
        var ownerExists = await _users.AnyOwnerExistsAsync(cancellationToken).ConfigureAwait(false);
        if (ownerExists)
        {
            _logger.LogInformation(
                "oauth_signup_rejected reason=owner_exists email={EmailMasked}",
                MaskEmail(claims.Email));
            return new OAuthSignupResult.OnlyInvitedUsersCanJoin();
        }

        var nombre = string.IsNullOrWhiteSpace(claims.Name) ? claims.Email : claims.Name!.Trim();

        // PasswordHash stays null, which makes LoginAsync reject this account with
        // oauth_only_user. The stored Google subject is what LinkOAuthAsync later compares
        // against.
        var user = new User
        {
            Id = Guid.NewGuid(),
            Email = claims.Email.Trim(),
            Nombre = nombre,
            PasswordHash = null, // OAuth-only
            OAuthProvider = "google",
            OAuthSubject = claims.GoogleSub,
            Role = Domain.UserRole.OWNER,
            IsActive = true,
            CreatedAt = _time.GetUtcNow(),
        };

        try
        {
            await _users.CreateAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (DuplicateEmailException)
        {
            _logger.LogWarning(
                "oauth_signup_duplicate_email email={EmailMasked}",
                MaskEmail(user.Email));
            // A duplicate email returns the same OnlyInvitedUsersCanJoin result as an existing
            // owner, so the caller cannot tell the two cases apart.
            return new OAuthSignupResult.OnlyInvitedUsersCanJoin();
        }

        // Mínimo viable: StudyInfo con nombre derivado del email. El OWNER lo edita luego.
        var nombreEstudio = $"{claims.Email} (vía Google)";
        var study = await _studies.CreateAsync(new StudyInfo { Nombre = nombreEstudio }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "oauth_signup_ok user_id={UserId} email={EmailMasked} google_sub={Sub}",
            user.Id, MaskEmail(user.Email), claims.GoogleSub);

        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "OAUTH_GOOGLE_SIGNUP",
            UserId = user.Id,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(new
            {
                email = user.Email,
                googleSub = claims.GoogleSub,
                nombreEstudio = study.Nombre,
            })),
        }, cancellationToken).ConfigureAwait(false);

        return new OAuthSignupResult.Success(user, study.Nombre);
    }

    /// <summary>
    /// Persiste el vínculo OAuth en <c>users.oauth_provider/oauth_subject</c>.
    /// Idempotente: si ya estaba vinculado al mismo subject, no-op.
    /// </summary>
    public async Task<User> LinkOAuthAsync(Guid userId, GarbebexOauthClaims claims, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(claims);

        // A missing user throws InvalidOperationException instead of returning a result, so
        // callers must pass an existing id.
        var user = await _users.FindByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"user {userId} no encontrado");

        // The no-op needs both provider "google" and the same subject; in that case nothing is
        // written or audited. A user linked to a different subject is updated to this one.
        if (user.OAuthProvider == "google" && user.OAuthSubject == claims.GoogleSub)
        {
            _logger.LogDebug("oauth_link_noop user_id={UserId}", user.Id);
            return user;
        }

        user.OAuthProvider = "google";
        user.OAuthSubject = claims.GoogleSub;
        // The fields are set on the loaded entity before UpdateAsync persists it, and that same
        // instance is returned.
        await _users.UpdateAsync(user, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("oauth_linked user_id={UserId} google_sub={Sub}", user.Id, claims.GoogleSub);

        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "OAUTH_GOOGLE_LINK",
            UserId = user.Id,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(new
            {
                email = user.Email,
                googleSub = claims.GoogleSub,
            })),
        }, cancellationToken).ConfigureAwait(false);

        return user;
    }

    /// <summary>
    /// Crea una sesión para el user con duración configurada (desktop por default
    /// para OAuth web).
    /// </summary>
    public async Task<LoginSuccess> CreateOAuthSessionAsync(User user, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Every OAuth session is typed "desktop" and uses SessionDurationDesktop whatever the
        // client, the same duration LoginAsync gives "desktop" and "web".
        var opts = _jwtOptions.CurrentValue;
        var now = _time.GetUtcNow();
        var session = new Session
        {
            UserId = user.Id,
            DeviceKind = "desktop",
            DeviceName = null,
            ExpiresAt = now.Add(opts.SessionDurationDesktop),
            SessionTokenHash = string.Empty,
        };

        // As in LoginAsync, the session is stored before the JWT is issued from it. Unlike
        // LoginAsync, no audit event is appended on this path.
        var persisted = await _sessions.CreateAsync(session, cancellationToken).ConfigureAwait(false);
        var jwt = _jwt.Issue(persisted, user);

        _logger.LogInformation("oauth_session_created user_id={UserId} session_id={SessionId}", user.Id, persisted.Id);

        var summary = new UserSummary(user.Id, user.Email, user.Nombre, user.Role, user.CreatedAt);
        return new LoginSuccess(jwt, persisted.Id, persisted.ExpiresAt, summary, Requires2Fa: false);
    }

    /// <summary>
    /// Marca la sesión como revocada y audita <c>LOGOUT</c>.
    /// </summary>
    public async Task LogoutAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // Revocation happens first, so the session already fails GetCurrentUserAsync even if
        // logging or auditing throws afterwards.
        await _sessions.RevokeAsync(sessionId, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("logout session_id={SessionId}", sessionId);

        // The LOGOUT event carries only the session id; no user is looked up.
        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "LOGOUT",
            SessionId = sessionId,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the four LoginAsync failure branches. The unmasked email goes into the payload,
    /// which is passed through PiiRedactionFormatter.Redact before being appended.
    /// </summary>
    private async Task AuditLoginFailureAsync(Guid? userId, string email, string reason, string deviceKind, CancellationToken cancellationToken)
    {
        await _audit.AppendAsync(new AuthEvent
        {
            EventType = "LOGIN_FAILED",
            UserId = userId,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(new
            {
                email,
                reason,
                deviceKind,
            })),
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resuelve el usuario asociado a la sesión actual. Devuelve <c>null</c> si la
    /// sesión no existe, está revocada, o ya expiró.
    /// </summary>
    public async Task<User?> GetCurrentUserAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // Each rejection below returns null without logging or auditing, so callers cannot
        // distinguish an unknown, revoked, expired or inactive session.
        var session = await _sessions.FindByIdAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return null;
        }

        if (session.RevokedAt is not null)
        {
            return null;
        }

        var now = _time.GetUtcNow();
        // The comparison is strict: a session whose ExpiresAt equals the current time is still
        // accepted.
        if (session.ExpiresAt < now)
        {
            return null;
        }

        // This also returns null if the user row no longer exists or the account is no longer
        // active.
        var user = await _users.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        return user is { IsActive: true } ? user : null;
    }

    public Task<MobileDevice> RegisterDeviceAsync(DeviceRegisterRequest request, CancellationToken cancellationToken)
        => throw new NotImplementedException(NotImplementedMessage);

    public Task<bool> Verify2FAAsync(Verify2FaRequest request, CancellationToken cancellationToken)
        => throw new NotImplementedException(NotImplementedMessage);

    /// <summary>
    /// Matching is exact and case-sensitive, so "Mobile", "WEB" and null all fall through to
    /// "desktop".
    /// </summary>
    private static string NormalizeDeviceKind(string? deviceKind) => deviceKind switch
    {
        "mobile" => "mobile",
        "web" => "web",
        _ => "desktop",
    };

    /// <summary>
    /// Enmascara el email para logs: conserva primer caracter + dominio.
    /// </summary>
    internal static string MaskEmail(string email)
    {
        // Null, empty or whitespace-only input returns the fixed marker "<empty>".
        if (string.IsNullOrWhiteSpace(email))
        {
            return "<empty>";
        }

        var atIndex = email.IndexOf('@', StringComparison.Ordinal);
        // No '@' (IndexOf gives -1) or a leading '@' (index 0) masks the whole string; for
        // example, "@example.com" becomes twelve asterisks.
        if (atIndex <= 0)
        {
            return new string('*', email.Length);
        }

        var local = email[..atIndex];
        var domain = email[atIndex..];
        var firstChar = local.Length > 0 ? local[0].ToString() : string.Empty;
        return firstChar + new string('*', Math.Max(local.Length - 1, 1)) + domain;
    }

    /// <summary>
    /// Hash SHA-256 de un JWT para referencia local (ej. tests). NUNCA se loggea.
    /// </summary>
    internal static string HashJwt(string jwt)
    {
        var bytes = Encoding.UTF8.GetBytes(jwt);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Rehashea la contraseña en background usando los params
    /// actuales del <see cref="IPasswordHasher"/>. Nunca bloquea el login response.
    /// </summary>
    private async Task RehashInBackground(User user, string password)
    {
        try
        {
            // Task.Yield returns control to LoginAsync at once, so the hashing below runs after
            // the caller continues rather than synchronously inside the login call.
            await Task.Yield();
            var newHash = _hasher.Hash(password);
            // The entity loaded during login is mutated and written back whole through
            // UpdateAsync.
            user.PasswordHash = newHash;
            // CancellationToken.None is used here and for the audit append, so cancelling the
            // login request does not stop either write.
            await _users.UpdateAsync(user, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("password_rehash_ok user_id={UserId}", user.Id);
            await _audit.AppendAsync(new AuthEvent
            {
                EventType = "PASSWORD_REHASHED_BACKGROUND",
                UserId = user.Id,
                PayloadJson = "{}",
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from hashing, updating or auditing is logged as a warning and
            // swallowed, since nothing awaits this task. A later login whose hash still needs a
            // rehash starts another attempt.
            _logger.LogWarning(ex, "password_rehash_failed user_id={UserId}", user.Id);
        }
    }
}
