/*
 * Lets a user with a session register a mobile device for asynchronous two-factor requests and
 * update that device's push token. Both handlers read the caller's Session from HttpContext.Items
 * and delegate the work to TwoFactorService. A successful registration also persists a second,
 * mobile session for the same user and returns a JWT issued for it, leaving the current session as
 * it is. Service results are mapped onto JSON errors with 400, 401, 404, 409 or 500 status codes.
 */
using System.Security.Claims;
using Garbebex.Auth.Jwt;
using Garbebex.Auth.TwoFactor;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// /auth/device/register + /auth/device/push-token (mobile async 2FA HU-004).
/// Usuario autenticado en Session para registrar el device del mobile que recibe
/// auth requests.
/// </summary>
public static class DeviceEndpoints
{
    /// <summary>
    /// Every field is nullable so a partial body still binds; RegisterAsync turns missing strings
    /// into empty ones and leaves their validation to TwoFactorService.
    /// </summary>
    public sealed record RegisterDeviceRequest(
        string? DeviceName,
        string? Platform,
        string? PublicKey,
        string? PushToken);

    public static IEndpointRouteBuilder MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/auth/device/register", RegisterAsync);
        app.MapPost("/auth/device/push-token", UpdatePushTokenAsync);
        return app;
    }

    private static async Task<IResult> RegisterAsync(
        HttpContext ctx,
        RegisterDeviceRequest? body,
        TwoFactorService twoFactor,
        ISessionRepository sessions,
        IUserRepository users,
        IJwtService jwt,
        IOptionsMonitor<JwtOptions> jwtOptions,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        // Body validation comes before the session check, so a request with no body gets 400 even
        // without a session.
        if (body is null)
        {
            return Results.Json(new { error = "validation_failed", field = "body", reason = "required" }, statusCode: 400);
        }

        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }

        // PushToken is passed through as null when absent, unlike the other three fields.
        var result = await twoFactor.RegisterDeviceAsync(
            session.UserId,
            body.DeviceName ?? string.Empty,
            body.Platform ?? string.Empty,
            body.PublicKey ?? string.Empty,
            body.PushToken,
            cancellationToken).ConfigureAwait(false);

        if (result is DeviceRegisterResult.Success success)
        {
            // Mobile flow: emit NEW Session with DeviceKind='mobile'
            // + return JWT.
            var user = await users.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
            // Stays null when the user record is not found; the device is still registered and the
            // response is still 201, with a null sessionToken.
            string? mobileJwt = null;
            if (user is not null)
            {
                var opts = jwtOptions.CurrentValue;
                var now = time.GetUtcNow();
                // ExpiresAt is the current UTC time plus SessionDurationMobile; with a 30-day
                // setting, a request at 12:00 UTC yields 12:00 UTC thirty days later.
                var mobileSession = new Session
                {
                    UserId = session.UserId,
                    DeviceKind = "mobile",
                    DeviceName = body.DeviceName ?? "mobile",
                    ExpiresAt = now.Add(opts.SessionDurationMobile),
                    SessionTokenHash = string.Empty,
                };
                var persistedMobile = await sessions.CreateAsync(mobileSession, cancellationToken).ConfigureAwait(false);
                // The token is issued from the session that CreateAsync returns, not from
                // mobileSession, so it is based on the stored record.
                mobileJwt = jwt.Issue(persistedMobile, user);
            }

            return Results.Json(
                new { id = success.Device.Id, createdAt = success.Device.CreatedAt, sessionToken = mobileJwt },
                statusCode: 201);
        }

        // Any result type not matched here falls to the 500 branch.
        return result switch
        {
            DeviceRegisterResult.MaxDevicesReached limit => Results.Json(
                new { error = "max_devices_reached", limit = limit.Limit }, statusCode: 409),
            DeviceRegisterResult.DuplicatePublicKey => Results.Json(
                new { error = "duplicate_public_key" }, statusCode: 409),
            DeviceRegisterResult.ValidationFailure vf => Results.Json(
                new { error = "validation_failed", field = vf.Field, reason = vf.Reason }, statusCode: 400),
            _ => Results.Json(new { error = "unexpected" }, statusCode: 500),
        };
    }

    public sealed record UpdatePushTokenRequest(Guid DeviceId, string PushToken);

    private static async Task<IResult> UpdatePushTokenAsync(
        HttpContext ctx,
        UpdatePushTokenRequest? body,
        TwoFactorService twoFactor,
        CancellationToken cancellationToken)
    {
        // An empty Guid counts as missing, since a body that omits deviceId binds to Guid.Empty.
        if (body is null || body.DeviceId == Guid.Empty)
        {
            return Results.Json(new { error = "validation_failed", field = "deviceId", reason = "required" }, statusCode: 400);
        }

        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }

        var updated = await twoFactor.UpdatePushTokenAsync(
            body.DeviceId, session.UserId, body.PushToken, cancellationToken).ConfigureAwait(false);
        // A false result from the service is always reported as 404 device_not_found.
        return updated
            ? Results.Json(new { id = body.DeviceId, updated = true })
            : Results.Json(new { error = "device_not_found" }, statusCode: 404);
    }

    private static bool TryGetSession(HttpContext ctx, out Session session)
    {
        // The out parameter must be assigned on every path; null! covers the false return, where
        // callers do not read it.
        session = null!;
        // The session must be placed in Items under "garbebex_session" earlier in the pipeline; any
        // other type counts as unauthenticated.
        if (ctx.Items.TryGetValue("garbebex_session", out var item)
            && item is Session s)
        {
            session = s;
            return true;
        }

        return false;
    }
}
