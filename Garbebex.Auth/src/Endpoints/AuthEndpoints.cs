using Garbebex.Auth.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Mapeo de los endpoints HTTP de autenticación del backend GARBEBEX.
///
/// Implementa: spec-auth.md §2.6.
///
/// Convención: toda la API queda bajo /auth (spec §2.6.9), montada vía MapGroup.
///
/// Endpoints implementados:
///   - POST /auth/login        → envía credenciales, devuelve JWT (spec §2.6.1)
///   - POST /auth/logout       → revoca la sesión actual (spec §2.6.2)
///   - GET  /auth/me           → info del usuario actual (spec §2.6.3)
///   - POST /auth/signup-owner → bootstrap del primer OWNER (spec §2.6.8)
///
/// Endpoints stub (501) para que el router los acepte y el
/// SPA pueda detectar la falta de feature sin romper:
///   - POST /auth/device/register, /auth/2fa/verify, /auth/oauth/microsoft.
///
/// Los endpoints de auditoría viven en AuditEndpoints.cs.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Monta <c>/auth/*</c> bajo un grupo.
    /// </summary>
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below are relative to /auth, e.g. "/login" serves POST /auth/login.
        var auth = app.MapGroup("/auth");

        auth.MapPost("/login", LoginAsync);
        auth.MapPost("/logout", LogoutAsync);
        auth.MapGet("/me", GetCurrentUserAsync);

        // Endpoints activos (spec §2.6.6, §2.6.8):
        auth.MapPost("/signup-owner", SignupOwnerAsync);

        // Endpoints reservados por la spec; responden 501:
        auth.MapPost("/device/register", () => NotImplemented(AuthError.NotImplementedDeviceFlow));
        // Shares the device-flow error body with /device/register, so clients cannot tell these
        // two apart by body.
        auth.MapPost("/2fa/verify", () => NotImplemented(AuthError.NotImplementedDeviceFlow));
        auth.MapPost("/oauth/microsoft", () => NotImplemented(AuthError.NotImplementedOAuthMicrosoft));

        return app;
    }

    /// <summary>
    /// POST /auth/signup-owner — bootstrap del primer OWNER (spec §2.6.8).
    ///
    /// Solo permite UN OWNER. Si ya hay OWNER, 409.
    /// </summary>
    private static async Task<IResult> SignupOwnerAsync(SignupOwnerRequest? body, IAuthService auth, CancellationToken cancellationToken)
    {
        // A missing body gets a 400 with the same validation_failed shape the service uses, so
        // clients parse one format.
        if (body is null)
        {
            return Results.Json(
                new { error = "validation_failed", fields = new { body = "body requerido" } },
                statusCode: StatusCodes.Status400BadRequest);
        }

        var result = await auth.SignupOwnerAsync(body, cancellationToken).ConfigureAwait(false);

        // Pattern-match the SignupResult union (Success / ValidationFailure / Failure).
        return result switch
        {
            SignupSuccess s => Results.Json(
                new { user_id = s.UserId, role = "OWNER", message = "OWNER created. Login at POST /auth/login." },
                statusCode: StatusCodes.Status201Created),

            SignupValidationFailure v => Results.Json(
                new { error = "validation_failed", fields = v.Fields },
                statusCode: StatusCodes.Status400BadRequest),

            SignupFailure f when f.Reason == "owner_already_exists" => Results.Json(
                new { error = "owner_already_exists" },
                statusCode: StatusCodes.Status409Conflict),

            _ => Results.Json(new { error = "unexpected" }, statusCode: StatusCodes.Status500InternalServerError),
        };
    }

    /// <summary>
    /// POST /auth/login — emite el JWT de sesión.
    ///
    /// Implementa: spec §2.6.1.
    ///
    /// Caller-safe: siempre devuelve 401 ante cualquier mala credencial sin
    /// distinguir "user no existe" de "password incorrecto" (spec §2.1.1
    /// user enumeration).
    /// </summary>
    private static async Task<IResult> LoginAsync(LoginRequest? body, IAuthService auth, CancellationToken cancellationToken)
    {
        // Missing or blank fields return the same 401 body as a wrong password, keeping responses
        // indistinguishable and skipping the service call.
        if (body is null || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
        {
            return Results.Json(new { error = "invalid_credentials" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var result = await auth.LoginAsync(body, cancellationToken).ConfigureAwait(false);

        // Any non-success result, whatever its cause, becomes the identical 401.
        return result is LoginSuccess ok
            ? Results.Json(new
            {
                jwt = ok.Jwt,
                session_id = ok.SessionId,
                expires_at = ok.ExpiresAt,
                user = ok.User,
                requires_2fa = ok.Requires2Fa,
            })
            : Results.Json(new { error = "invalid_credentials" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    /// <summary>
    /// POST /auth/logout — invalida la sesión actual.
    ///
    /// Implementa: spec §2.6.2.
    /// </summary>
    private static async Task<IResult> LogoutAsync(HttpContext context, IAuthService auth, CancellationToken cancellationToken)
    {
        if (!TryGetSessionFromContext(context, out var session))
        {
            return Results.Json(
                new { error = "unauthorized", reason = "missing_session_context" },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        // Revokes by the session id from the request context, so a caller can only end their own
        // session.
        await auth.LogoutAsync(session.Id, cancellationToken).ConfigureAwait(false);
        return Results.NoContent();
    }

    /// <summary>
    /// GET /auth/me — devuelve la info del usuario cuya sesión está en el contexto.
    ///
    /// Implementa: spec §2.6.3.
    /// </summary>
    private static async Task<IResult> GetCurrentUserAsync(HttpContext context, IAuthService auth, CancellationToken cancellationToken)
    {
        if (!TryGetSessionFromContext(context, out var session))
        {
            return Results.Json(
                new { error = "unauthorized", reason = "missing_session_context" },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        var user = await auth.GetCurrentUserAsync(session.Id, cancellationToken).ConfigureAwait(false);
        // A session present in the context can still map to no user; this is reported as a revoked
        // session.
        if (user is null)
        {
            return Results.Json(
                new { error = "unauthorized", reason = "session_revoked" },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        return Results.Json(new
        {
            user_id = user.Id,
            email = user.Email,
            nombre = user.Nombre,
            role = user.Role.ToString(),
            created_at = user.CreatedAt,
        });
    }

    /// <summary>
    /// Extrae la <c>Session</c> guardada en <c>HttpContext.Items</c>.
    /// Devuelve false si falta o es null — el caller decide qué 401 emitir.
    /// </summary>
    private static bool TryGetSessionFromContext(HttpContext context, out Domain.Entities.Session session)
    {
        // Must use the same "garbebex_session" key as AuditEndpoints.TryGetUser; the null!
        // placeholder is only read when true is returned.
        session = null!;
        if (context.Items.TryGetValue("garbebex_session", out var sessionObj) &&
            sessionObj is Domain.Entities.Session s)
        {
            session = s;
            return true;
        }

        return false;
    }

    private static IResult NotImplemented(AuthError body) =>
        Results.Json(body, statusCode: StatusCodes.Status501NotImplemented);
}
