/*
 * Serves two licensing routes: one asks LicenseManager to issue a license for this machine using
 * the caller's bearer token, the other reports the current LicensingState snapshot. Both handlers
 * read the session object placed in HttpContext.Items, load its user and stop before any further
 * work when that fails. The issue path also needs an IMachineIdProvider in the container and a
 * Bearer Authorization header, and it throws InvalidOperationException instead of returning a
 * result when either is missing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Auth.Licensing;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Endpoints publicos de licenciamiento. Mounts bajo <c>/licensing/*</c>.
/// Resolucion del rol via <c>IUserRepository</c> resuelto desde el service provider.
/// </summary>
public static class LicensingEndpoints
{
    /// <summary>
    /// Mapea rutas de licensing. Ambas rutas (<c>_request-issue</c> y <c>status</c>)
    /// exigen session_id y rol OWNER.
    /// </summary>
    public static IEndpointRouteBuilder MapLicensingEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes are relative to the group, giving /licensing/_request-issue and
        // /licensing/status.
        var group = app.MapGroup("/licensing");

        group.MapPost("/_request-issue", RequestIssueAsync);
        group.MapGet("/status", GetStatusAsync);

        return app;
    }

    private static async Task<IResult> RequestIssueAsync(
        HttpContext context,
        LicenseManager manager,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Returns 401 when no session object is found; this check runs before any repository
        // access.
        if (!TryGetSession(context, out var session))
            return TypedResults.Json(new { error = "unauthorized", reason = "missing_session_context" }, statusCode: StatusCodes.Status401Unauthorized);

        var userRepo = services.GetRequiredService<IUserRepository>();
        var user = await userRepo.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        // A missing user and a user with another role are treated the same way, both getting 403.
        if (user is null || user.Role != UserRole.OWNER)
            return TypedResults.Json(new { error = "forbidden", required_role = "OWNER" }, statusCode: StatusCodes.Status403Forbidden);

        // GetService returns null when the type is not registered, so its absence becomes an
        // explicit exception.
        var machineIdProvider = services.GetService<IMachineIdProvider>()
                                ?? throw new System.InvalidOperationException(
                                    "IMachineIdProvider no registrado. STORY-0005 lo registra en Garbebex.Server.AddGarbebexMachineId.");
        var machineId = await machineIdProvider.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
        // ToString on the header values gives an empty string when the header is absent, which
        // ExtractBearerToken maps to null.
        var bearerRaw = context.Request.Headers.Authorization.ToString();
        var bearer = ExtractBearerToken(bearerRaw)
            ?? throw new System.InvalidOperationException("Bearer JWT no encontrado en Authorization header — middleware debería garantizarlo.");

        var status = await manager.RequestIssueAsync(machineId, bearer, cancellationToken).ConfigureAwait(false);

        // Only three state strings are recognised; any other value from the manager becomes a 500
        // that echoes the state.
        return status.State switch
        {
            "active" => TypedResults.Ok(new { state = status.State, plan = status.Plan, expires_at = status.ExpiresAt }),
            "bypass" => TypedResults.Ok(new { state = status.State, last_error = status.LastError }),
            "worker_unreachable" => TypedResults.Json(new { error = "worker_unreachable", last_error = status.LastError }, statusCode: StatusCodes.Status503ServiceUnavailable),
            _ => TypedResults.Json(new { error = "unexpected", state = status.State }, statusCode: StatusCodes.Status500InternalServerError)
        };
    }

    private static async Task<IResult> GetStatusAsync(
        HttpContext context,
        LicensingState state,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        if (!TryGetSession(context, out var session))
            return Results.Json(new { error = "unauthorized", reason = "missing_session_context" }, statusCode: StatusCodes.Status401Unauthorized);

        var userRepo = services.GetRequiredService<IUserRepository>();
        var user = await userRepo.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
            return Results.Json(new { error = "forbidden", required_role = "OWNER" }, statusCode: StatusCodes.Status403Forbidden);

        // Current is read once, so every field below comes from the same object.
        var current = state.Current;
        return TypedResults.Ok(new
        {
            state = current.State,
            plan = current.Plan,
            expires_at = current.ExpiresAt,
            days_until_expiry = current.DaysUntilExpiry,
            grace_days_remaining = current.GraceDaysRemaining,
            last_error = current.LastError
        });
    }

    private static bool TryGetSession(HttpContext context, out Session session)
    {
        session = default!;
        // The session must have been put in Items under "garbebex_session" as a Session; any other
        // type counts as absent.
        if (context.Items.TryGetValue("garbebex_session", out var raw) && raw is Session s)
        {
            session = s;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Example: "bearer abc " yields "abc" because the prefix match ignores case and the rest is
    /// trimmed. "Bearer   ", "Basic abc" and a value with spaces before the scheme all yield null.
    /// </summary>
    private static string? ExtractBearerToken(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;
        if (!header.StartsWith("Bearer ", System.StringComparison.OrdinalIgnoreCase))
            return null;
        var token = header["Bearer ".Length..].Trim();
        return string.IsNullOrEmpty(token) ? null : token;
    }
}
