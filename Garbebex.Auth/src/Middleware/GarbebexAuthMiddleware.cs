/*
 * Authenticates each non-anonymous request from a bearer JWT and either stops it with a JSON 401
 * or passes it on with the caller's principal, session and token audience stored on the context.
 * InvokeAsync runs its steps in order: anonymous-path check, header extraction, token validation,
 * then a session lookup that audits revoked or expired sessions. Accepted requests then go through
 * sliding renewal in TrySlideAsync before the next delegate runs, and a renewal returns the new
 * token in a response header.
 */
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Jwt;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.Middleware;

/// <summary>
/// Validates a session JWT from the Authorization header, attaches the principal +
/// session to the HttpContext, and performs sliding-expiry renewal when the session
/// is inside the per-device threshold.
/// </summary>
public sealed class GarbebexAuthMiddleware
{
    public const string RefreshedTokenHeader = "X-Garbebex-Token-Refreshed";
    /// <summary>
    /// These keys store the matched session and token audience in HttpContext.Items so later
    /// components can read them.
    /// </summary>
    internal const string SessionContextKey = "garbebex_session";
    internal const string AudienceContextKey = "garbebex_audience";

    private readonly RequestDelegate _next;
    private readonly GarbebexAuthOptions _options;

    public GarbebexAuthMiddleware(RequestDelegate next, IOptions<GarbebexAuthOptions> options)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        // Anonymous prefixes are read once here, while JwtOptions are read through a monitor on
        // each request, so changed durations and thresholds take effect without recreating the
        // middleware.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Per-request services come in as InvokeAsync parameters rather than constructor arguments,
    /// because the middleware instance lives for the whole application.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext context,
        IJwtService jwt,
        ISessionRepository sessions,
        IUserRepository users,
        IOptionsMonitor<JwtOptions> jwtOptions,
        TimeProvider time,
        IAuthAuditLog audit,
        IAuditContext auditContext,
        ILogger<GarbebexAuthMiddleware> logger)
    {
        if (IsAnonymousPath(context.Request.Path))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var raw = ExtractBearerToken(context.Request.Headers.Authorization.FirstOrDefault());
        if (raw is null)
        {
            await WriteUnauthorized(context, "missing_token").ConfigureAwait(false);
            return;
        }

        var validation = jwt.Validate(raw);
        if (!validation.IsValid)
        {
            logger.LogInformation("auth_rejected reason={Reason} path={Path}", validation.FailureReason, context.Request.Path);
            // A failed validation that gives no reason is reported to the client as
            // invalid_signature.
            await WriteUnauthorized(context, validation.FailureReason ?? "invalid_signature").ConfigureAwait(false);
            return;
        }

        // A token that passes validation is assumed to carry a session id, and the lookup confirms
        // the session still exists.
        var session = await sessions
            .FindByIdAsync(validation.SessionId!.Value, context.RequestAborted)
            .ConfigureAwait(false);
        if (session is null || session.RevokedAt is not null || session.ExpiresAt < time.GetUtcNow())
        {
            // A session that exists, is not revoked and has passed its expiry is audited as
            // SESSION_EXPIRED, while a missing or revoked one is audited as SESSION_REVOKED. The
            // client gets session_revoked in every case.
            var eventType = session is not null && session.ExpiresAt < time.GetUtcNow() && session.RevokedAt is null
                ? "SESSION_EXPIRED"
                : "SESSION_REVOKED";
            await audit.AppendAsync(new AuthEvent
            {
                EventType = eventType,
                UserId = validation.UserId,
                SessionId = validation.SessionId,
                IpAddress = auditContext.IpAddress,
                UserAgent = auditContext.UserAgent,
                PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(
                    new { path = context.Request.Path.Value })),
            }, context.RequestAborted).ConfigureAwait(false);
            await WriteUnauthorized(context, "session_revoked").ConfigureAwait(false);
            return;
        }

        // These are set before sliding so the items exist even when renewal is skipped, and
        // TrySlideAsync may overwrite the session entry.
        context.User = validation.Principal;
        context.Items[SessionContextKey] = session;
        context.Items[AudienceContextKey] = validation.Audience;

        await TrySlideAsync(context, session, jwt, sessions, users, jwtOptions, time, logger)
            .ConfigureAwait(false);

        await _next(context).ConfigureAwait(false);
    }

    private static async Task TrySlideAsync(
        HttpContext context,
        Session session,
        IJwtService jwt,
        ISessionRepository sessions,
        IUserRepository users,
        IOptionsMonitor<JwtOptions> jwtOptions,
        TimeProvider time,
        ILogger logger)
    {
        var options = jwtOptions.CurrentValue;
        // Any DeviceKind other than exactly "mobile", including null, gets the desktop duration
        // and threshold.
        var (duration, threshold) = session.DeviceKind switch
        {
            "mobile" => (options.SessionDurationMobile, options.SlideThresholdMobile),
            _ => (options.SessionDurationDesktop, options.SlideThresholdDesktop),
        };

        // With a one-hour threshold, for example, two hours remaining returns early, while 45
        // minutes remaining triggers renewal.
        var remaining = session.ExpiresAt - time.GetUtcNow();
        // SLIDE_THRESHOLD: hold off until "remaining" drops to the configured threshold.
        if (remaining > threshold)
            return;

        var updated = await sessions
            .SlideExpirationAsync(session.Id, duration, context.RequestAborted)
            .ConfigureAwait(false);
        // The user is loaded from the session returned by the slide, because Issue needs both the
        // extended session and its user.
        var user = await users.FindByIdAsync(updated.UserId, context.RequestAborted).ConfigureAwait(false);
        if (user is null)
        {
            // The extension is already stored at this point, but no refreshed token is sent and
            // the context keeps the original session.
            logger.LogWarning("slide_renewal_user_missing session_id={SessionId}", session.Id);
            return;
        }

        var refreshed = jwt.Issue(updated, user);
        context.Response.Headers[RefreshedTokenHeader] = refreshed;
        context.Items[SessionContextKey] = updated;
    }

    private static string? ExtractBearerToken(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        // The prefix match ignores case, so "bearer abc " yields "abc". A header of only "Bearer
        // " trims to empty, yields null and is treated as a missing token.
        var token = header[prefix.Length..].Trim();
        return token.Length == 0 ? null : token;
    }

    private bool IsAnonymousPath(PathString path)
    {
        if (!path.HasValue)
            return true;
        foreach (var prefix in _options.AnonymousPrefixes)
        {
            // StartsWithSegments matches whole segments, so /health/live is anonymous but
            // /healthcheck is not.
            if (path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes a JSON body such as {"error":"unauthorized","reason":"missing_token"}. Callers return
    /// right after it, so the next delegate never runs.
    /// </summary>
    internal static async Task WriteUnauthorized(HttpContext context, string reason)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "application/json";
        var body = JsonSerializer.Serialize(new { error = "unauthorized", reason });
        await context.Response.WriteAsync(body).ConfigureAwait(false);
    }
}

public sealed class GarbebexAuthOptions
{
    public const string SectionName = "GarbebexAuth";
    /// <summary>
    /// These are the default prefixes, which IsAnonymousPath compares segment by segment and
    /// without regard to case.
    /// </summary>
    public IList<string> AnonymousPrefixes { get; set; } = new List<string>
    {
        "/health",
        "/system",
        "/auth/login",
        "/auth/oauth",
        "/auth/signup-owner",
        "/internal",
    };
}
