using Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;
using Garbebex.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;

namespace Garbebex.Server.Middleware;
/// <summary>
/// Sets the row-level-security user (<c>garbebex.user_id</c>) of the request's
/// <see cref="GarbebexDbContext"/> to the authenticated caller before the endpoint runs and
/// clears it afterwards. Hosted services and internal routes use the system scope instead.
/// </summary>
public sealed class EmpresaScopeMiddleware
{
    /// <summary>User reservado para procesos sin usuario humano (mismo que los Workers).</summary>
    public static Guid SystemUserId => SystemScopeHelper.SystemUserId;

    private readonly RequestDelegate _next;

    public EmpresaScopeMiddleware(RequestDelegate next) =>
        _next = next ?? throw new ArgumentNullException(nameof(next));

    /// <summary>Aplica el user-scope SYSTEM al DbContext (sin request HTTP).</summary>
    public static Task WithSystemScopeAsync(GarbebexDbContext db, CancellationToken ct) =>
        SystemScopeHelper.ApplyAsync(db, ct);

    public async Task InvokeAsync(HttpContext context, GarbebexDbContext db)
    {
        var sub = context.User?.FindFirst("sub")?.Value
                  ?? context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (context.User?.Identity?.IsAuthenticated != true || !Guid.TryParse(sub, out var userId))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        await db.WithUserScopeAsync(userId, context.RequestAborted).ConfigureAwait(false);
        try
        {
            await _next(context).ConfigureAwait(false);
        }
        finally
        {
            await db.ResetUserScopeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
