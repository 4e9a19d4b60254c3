using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Endpoints de lectura del audit log SOL.
///
/// Diseño de seguridad:
/// - 401 si no autenticado.
/// - Listado: OWNER ve eventos de todas las empresas; un usuario que no es
///   OWNER debe acotar la consulta con <c>empresaId</c> (400 si no lo hace).
/// - Verificación de cadena y stats: solo OWNER (403 si no lo es).
/// </summary>
public static class SolAuditEndpoints
{
    public static IEndpointRouteBuilder MapSolAuditEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/audit/sol", GetSolEventsAsync);
        app.MapGet("/audit/sol/verify-chain", VerifySolChainAsync);
        app.MapGet("/audit/sol/stats", SolStatsAsync);
        return app;
    }

    /// <summary>Lista eventos SOL ordenados por createdAt desc. Soporta
    /// filtros: <c>empresaId</c>, <c>eventType</c>, <c>limit</c>, <c>before</c>.
    /// Cuando NO se pasa empresaId, retorna eventos de TODAS las empresas
    /// (OWNER global).</summary>
    private static async Task<IResult> GetSolEventsAsync(
        HttpContext ctx,
        Audit.ISolAuditLog audit,
        IUserRepository users,
        Guid? empresaId,
        string? eventType,
        int? limit,
        DateTimeOffset? before,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var user)) return Unauthorized();
        var u = await users.FindByIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        if (u is null) return Unauthorized();
        if (u.Role != Garbebex.Domain.UserRole.OWNER && !empresaId.HasValue)
            return Results.Json(new { error = "empresa_id_required", message = "non_owner_must_scope_to_empresa" }, statusCode: 400);

        var clampedLimit = Math.Clamp(limit ?? 50, 1, 500);

        IReadOnlyList<SolEvent> events;
        DateTimeOffset? scanCursor = null;
        if (empresaId.HasValue)
        {
            // Filtro por empresa + ordena desc + clamp + (opcional) eventType.
            // Pedimos un sample amplio (clamp a 500) y aplicamos filtros en memoria
            // — much simpler que SQL custom dinámico, y el caller siempre puede
            // ajustar el limit.
            var fetchCount = string.IsNullOrWhiteSpace(eventType) ? clampedLimit : 500;
            var bucket = await audit.GetByEmpresaAsync(empresaId.Value, fetchCount, before, cancellationToken).ConfigureAwait(false);
            events = string.IsNullOrWhiteSpace(eventType)
                ? bucket
                : bucket.Where(e => string.Equals(e.EventType, eventType, StringComparison.OrdinalIgnoreCase)).Take(clampedLimit).ToList();
            if (!string.IsNullOrWhiteSpace(eventType) && events.Count < clampedLimit && bucket.Count == fetchCount)
                scanCursor = bucket[^1].CreatedAt;
        }
        else
        {
            events = await audit.GetPagedAsync(clampedLimit, before, eventType, cancellationToken).ConfigureAwait(false);
        }

        var nextCursor = events.Count == clampedLimit ?
            (DateTimeOffset?)events[^1].CreatedAt : scanCursor;

        return Results.Json(new
        {
            items = events.Select(e => new
            {
                id = e.Id,
                eventType = e.EventType,
                empresaId = e.EmpresaId,
                userId = e.UserId,
                operation = e.Operation,
                createdAt = e.CreatedAt,
                payload = System.Text.Json.JsonSerializer.Deserialize<object>(e.PayloadJson),
                prevHash = e.PrevHash,
                hash = e.Hash,
            }),
            nextCursor,
        });
    }

    /// <summary>Verifica la integridad de la cadena hash-chain. Devuelve
    /// 200 con <c>valid: true</c> o 200 con <c>valid: false</c> +
    /// broken_at + expected_hash + actual_hash. Devuelve 200 en lugar de
    /// 500 — el endpoint es diagnóstico, no debe tumbar el caller si la
    /// cadena está rota.</summary>
    private static async Task<IResult> VerifySolChainAsync(
        HttpContext ctx,
        Audit.ISolAuditLog audit,
        IUserRepository users,
        long? maxEvents,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var user)) return Unauthorized();
        var u = await users.FindByIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        if (u is null || u.Role != Garbebex.Domain.UserRole.OWNER) return Results.Json(new { error = "forbidden", message = "OWNER" }, statusCode: 403);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = await audit.VerifyChainAsync(maxEvents, cancellationToken).ConfigureAwait(false);
        sw.Stop();

        var elapsedMs = result.ElapsedMs > 0 ? result.ElapsedMs : sw.ElapsedMilliseconds;

        if (result.Valid)
            return Results.Json(new { valid = true, total_checked = result.TotalChecked, elapsed_ms = elapsedMs, last_hash = result.ActualHash });

        return Results.Json(new
        {
            valid = false,
            total_checked = result.TotalChecked,
            broken_at = result.BrokenAt,
            expected_hash = result.ExpectedHash,
            actual_hash = result.ActualHash,
            elapsed_ms = elapsedMs,
        });
    }

    /// <summary>Stats globales del audit log SOL: total + counts por event_type.
    /// Útil para dashboard de OWNER + status check rápido.</summary>
    private static async Task<IResult> SolStatsAsync(
        HttpContext ctx,
        Audit.ISolAuditLog audit,
        IUserRepository users,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var user)) return Unauthorized();
        var u = await users.FindByIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        if (u is null || u.Role != Garbebex.Domain.UserRole.OWNER) return Results.Json(new { error = "forbidden", message = "OWNER" }, statusCode: 403);

        var stats = await audit.GetStatsAsync(cancellationToken).ConfigureAwait(false);
        return Results.Json(new { total_events = stats.TotalEvents, counts_by_type = stats.CountsByType });
    }

    /// <summary>Extrae la Session de HttpContext.Items. Devuelve false si
    /// el item no existe o no es una Session.</summary>
    private static bool TryGetUser(HttpContext ctx, out Session session)
    {
        session = null!;
        if (ctx.Items.TryGetValue("garbebex_session", out var raw) && raw is Session s)
        {
            session = s;
            return true;
        }
        return false;
    }

    private static IResult Unauthorized() =>
        Results.Json(new { error = "unauthorized" }, statusCode: 401);
}
