using System.Text.Json;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Auth.TwoFactor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Garbebex.Auth.Authorization;

/// <summary>
/// Atributo aplicado sobre un handler / endpoint para marcar el rol que debe tener
/// el caller.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class GarbebexAuthorizeAttribute : Attribute
{
    public UserRole Role { get; }

    public GarbebexAuthorizeAttribute(UserRole role)
    {
        Role = role;
    }
}

/// <summary>
/// Extensión que aplica el filtro de rol sobre un
/// <see cref="Microsoft.AspNetCore.Builder.RouteHandlerBuilder"/>. Usada por los endpoints
/// Minimal API en lugar de las Controllers MVC.
/// </summary>
public static class GarbebexAuthorizeExtensions
{
    public static Microsoft.AspNetCore.Builder.RouteHandlerBuilder RequireGarbebexRole(
        this Microsoft.AspNetCore.Builder.RouteHandlerBuilder builder,
        UserRole role)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder.AddEndpointFilter(new GarbebexAuthorizeEndpointFilter(role));
    }
}

/// <summary>
/// Added per route by RequireGarbebexRole; returning null without calling next skips the handler
/// and keeps the 403 already written.
/// </summary>
internal sealed class GarbebexAuthorizeEndpointFilter : IEndpointFilter
{
    private readonly UserRole _required;

    public GarbebexAuthorizeEndpointFilter(UserRole required)
    {
        _required = required;
    }

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        // Re-verificación del rol per request: el filtro inspecciona el claim "role"
        // de la identidad autenticada actual.
        var roleClaim = context.HttpContext.User.FindFirst("role")?.Value;
        // Needs an exact, case-sensitive match with the enum name, so only the one named role
        // passes and a missing claim is denied.
        if (!string.Equals(roleClaim, _required.ToString(), StringComparison.Ordinal))
        {
            context.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.HttpContext.Response.ContentType = "application/json";
            var json = JsonSerializer.Serialize(new
            {
                error = "forbidden",
                requiredRole = _required.ToString(),
            });
            await context.HttpContext.Response.WriteAsync(json).ConfigureAwait(false);
            return null;
        }

        return await next(context).ConfigureAwait(false);
    }
}

/// <summary>
/// Filtro de autorización que exige confirmación 2FA previa del usuario para ejecutar la
/// acción.
/// </summary>
/// <remarks>
/// Comportamiento:
/// 1. Lee el header <c>X-Garbebex-2FA-Challenge</c> con un Guid que identifica un challenge
///    previo.
/// 2. Verifica que el challenge pertenezca al usuario autenticado y esté en
///    estado <c>approved</c>.
/// 3. Verifica que el challenge corresponda a la operación esperada; si todo bien, deja continuar.
/// 4. Sin header o con estado distinto → 403 <c>{ error: "2fa_required", operation }</c>.
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class Require2FAAttribute : Attribute, IAsyncAuthorizationFilter
{
    /// <summary>Nombre de la operación esperada del challenge.</summary>
    public string Operation { get; }

    public Require2FAAttribute(string operation)
    {
        if (string.IsNullOrWhiteSpace(operation))
            throw new ArgumentException("operation is required", nameof(operation));
        Operation = operation;
    }

    /// <summary>
    /// Leaving context.Result unset lets the request continue; any result that is set
    /// short-circuits the action.
    /// </summary>
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var ctx = context.HttpContext;
        // Missing, blank or non-Guid headers all get the same 403 before the session or any
        // service is touched.
        var challengeIdHeader = ctx.Request.Headers["X-Garbebex-2FA-Challenge"].ToString();
        if (string.IsNullOrWhiteSpace(challengeIdHeader) ||
            !Guid.TryParse(challengeIdHeader, out var challengeId))
        {
            context.Result = WriteResult(StatusCodes.Status403Forbidden, new
            {
                error = "2fa_required",
                operation = Operation,
                notice = "Llamar primero POST /auth/2fa/challenge + esperar approval del mobile + pasar el id como header X-Garbebex-2FA-Challenge",
            });
            return;
        }

        // Expects an earlier step to store the Session under "garbebex_session"; without it the
        // response is 401, not 403.
        ctx.Items.TryGetValue("garbebex_session", out var sessionObj);
        if (sessionObj is not Session session)
        {
            context.Result = WriteResult(StatusCodes.Status401Unauthorized, new { error = "unauthorized" });
            return;
        }

        var svc = (TwoFactorService?)ctx.RequestServices.GetService(typeof(TwoFactorService));
        if (svc is null)
        {
            context.Result = WriteResult(StatusCodes.Status500InternalServerError,
                new { error = "twofactor_service_not_registered" });
            return;
        }

        // The status lookup is scoped to the session user, and the status must be exactly
        // "approved" to pass.
        var view = await svc.GetStatusAsync(challengeId, session.UserId, ctx.RequestAborted).ConfigureAwait(false);
        if (view.Status != "approved")
        {
            context.Result = WriteResult(StatusCodes.Status403Forbidden, new
            {
                error = "2fa_required",
                operation = Operation,
                status = view.Status,
            });
            return;
        }

        // Asegurar que el challenge tenía el operation correcto.
        var repo = (IAuthChallengeRepository?)ctx.RequestServices.GetService(typeof(IAuthChallengeRepository));
        if (repo is null)
        {
            context.Result = WriteResult(StatusCodes.Status500InternalServerError,
                new { error = "challenge_repo_not_registered" });
            return;
        }
        // The challenge is fetched again to check its operation, since the status view is not used
        // for that; the match is ordinal and case-sensitive.
        var rec = await repo.FindByIdAsync(challengeId, ctx.RequestAborted).ConfigureAwait(false);
        if (rec is null || !string.Equals(rec.Operation, Operation, StringComparison.Ordinal))
        {
            context.Result = WriteResult(StatusCodes.Status403Forbidden, new
            {
                error = "2fa_required",
                operation = Operation,
                reason = "challenge_operation_mismatch",
            });
            return;
        }
        // OK: deja pasar.
    }

    private static JsonResult WriteResult(int statusCode, object body) =>
        new JsonResult(body) { StatusCode = statusCode };
}
