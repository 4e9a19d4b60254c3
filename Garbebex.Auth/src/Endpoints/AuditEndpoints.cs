/*
 * Serves four audit routes: listing auth events, verifying the auth event chain, auth event
 * statistics, and resetting the sol_events chain. Each handler reads the Session that earlier
 * pipeline code stored in HttpContext.Items, loads that session's user from IUserRepository, and
 * then checks the stored user's role before touching the audit stores. A successful sol_events
 * reset is followed by a single AUDIT_CHAIN_RESET event in auth_events, so the reset is still
 * recorded after the sol data is gone. A rejected reset writes nothing.
 */
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Mapeo de endpoints de auditoría del backend GARBEBEX (parent + SOL).
///
/// Implementa: spec-auth.md §3.3 (auth_events), §3.4 (sol_events).
///
/// Acceso por rol:
///   - <c>OWNER</c> → ve todo (GET /audit/auth con user_id arbitrario, /verify-chain, /stats, reset-chain).
///   - <c>ACCOUNTANT</c> → GET /audit/auth solo con su propio user_id.
///   - <c>VIEWER</c> y default → 403.
/// </summary>
public static class AuditEndpoints
{
    /// <summary>
    /// No MapGroup is used, so every path here is absolute. The reset route sits under /admin while
    /// the read routes sit under /audit/auth.
    /// </summary>
    public static IEndpointRouteBuilder MapAuditEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/audit/auth", GetEventsAsync);
        app.MapGet("/audit/auth/verify-chain", VerifyChainAsync);
        app.MapGet("/audit/auth/stats", StatsAsync);
        app.MapPost("/admin/audit/sol/reset-chain", ResetSolChainAsync);
        return app;
    }

    /// <summary>
    /// OWNER-only. Resetea la cadena de <c>sol_events</c> y escribe la
    /// auth_event <c>AUDIT_CHAIN_RESET</c> que registra quién borró qué.
    /// </summary>
    private static async Task<IResult> ResetSolChainAsync(
        HttpContext ctx,
        ISolAuditChainAdmin solChainAdmin,
        IAuthAuditLog authAudit,
        IUserRepository users,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var caller))
        {
            return Unauthorized();
        }

        // A missing user and a non-OWNER user both get the same 403 here. GetEventsAsync treats a
        // missing user as 401 instead.
        var user = await users.FindByIdAsync(caller.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
        {
            return Results.Json(new { error = "forbidden", required = "OWNER" }, statusCode: 403);
        }

        var result = await solChainAdmin.ResetChainAsync(cancellationToken).ConfigureAwait(false);
        // When the reset is rejected, the handler returns before the audit append. A 409 therefore
        // never has a matching AUDIT_CHAIN_RESET event, and it reports RowsBefore so the caller
        // can see the row count that was kept.
        if (!result.Reset)
        {
            return Results.Json(
                new { error = "chain_reset_rejected", reason = result.Reason, rowsBefore = result.RowsBefore },
                statusCode: 409);
        }

        // Audit del propio reset — un solo event en auth_events.
        await authAudit.AppendAsync(new AuthEvent
        {
            EventType = "AUDIT_CHAIN_RESET",
            UserId = user.Id,
            PayloadJson = JsonSerializer.Serialize(new
            {
                store = "sol_events",
                rows_before = result.RowsBefore,
                rows_deleted = result.RowsDeleted,
            })
        }, cancellationToken).ConfigureAwait(false);

        // Returns the same counts that were written to the audit payload, so the response and the
        // auth_events record agree.
        return Results.Json(new
        {
            reset = true,
            rows_before = result.RowsBefore,
            rows_deleted = result.RowsDeleted,
        });
    }

    /// <summary>
    /// GET /audit/auth — lista eventos paginados por <c>before</c> cursor.
    /// Filtros opcionales: <c>user_id</c>, <c>event_type</c>, <c>limit</c> (max 500).
    /// </summary>
    private static async Task<IResult> GetEventsAsync(
        HttpContext ctx,
        IAuthAuditLog audit,
        IUserRepository users,
        Guid? userId,
        string? eventType,
        int? limit,
        DateTimeOffset? before,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var caller))
        {
            return Unauthorized();
        }

        // A valid session whose user record no longer exists is treated as unauthenticated (401),
        // not as forbidden.
        var user = await users.FindByIdAsync(caller.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Unauthorized();
        }

        if (user.Role is not (UserRole.OWNER or UserRole.ACCOUNTANT))
        {
            return Results.Json(new { error = "forbidden", required = "OWNER|ACCOUNTANT" }, statusCode: 403);
        }

        // An omitted user_id defaults to the caller, so an ACCOUNTANT who passes no user_id, or
        // passes their own, is allowed. For an OWNER with no user_id this value goes unused,
        // because the all-users branch below is taken.
        var effectiveUserId = userId ?? user.Id;

        // ACCOUNTANT puede pedir su propio user_id pero NO de otro.
        if (user.Role == UserRole.ACCOUNTANT && effectiveUserId != user.Id)
        {
            return Results.Json(new { error = "forbidden", reason = "accountant_scoped_to_self" }, statusCode: 403);
        }

        // The limit defaults to 50 and is forced into the range 1..500. For example, null gives
        // 50, 0 or -5 gives 1, and 1000 gives 500.
        var clampedLimit = Math.Clamp(limit ?? 50, 1, 500);

        // OWNER sin userId especificado ve TODOS; con userId ve ese puntual.
        // ACCOUNTANT siempre con su userId.
        IReadOnlyList<AuthEvent> events;
        // Only an OWNER who omits user_id reaches GetAllAsync. Every other allowed case is
        // filtered to effectiveUserId, and eventType and before are passed through unchanged in
        // both branches.
        if (user.Role == UserRole.OWNER && !userId.HasValue)
        {
            events = await audit.GetAllAsync(clampedLimit, before, eventType, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            events = await audit.GetByUserAsync(effectiveUserId, clampedLimit, before, eventType, cancellationToken)
                .ConfigureAwait(false);
        }

        // A cursor is issued only when the page came back full. With limit 50, a 50-row page
        // yields the 50th event's CreatedAt as nextCursor, and a 37-row page yields null. If
        // exactly 50 rows remained, the next request with that cursor returns an empty page.
        var nextCursor = events.Count == clampedLimit
            ? (DateTimeOffset?)events[^1].CreatedAt
            : null;

        // Deserializing to object yields a JsonElement, so payload_json is embedded in the
        // response as nested JSON rather than as an escaped string. The Select is lazy, so this
        // parsing runs when Results.Json writes the response.
        var projected = events.Select(e => new
        {
            id = e.Id,
            event_type = e.EventType,
            user_id = e.UserId,
            session_id = e.SessionId,
            created_at = e.CreatedAt,
            payload_json = JsonSerializer.Deserialize<object>(e.PayloadJson),
            prev_hash = e.PrevHash,
            hash = e.Hash,
        });

        return Results.Json(new { events = projected, nextCursor });
    }

    /// <summary>
    /// GET /audit/auth/verify-chain — verifica la cadena (OWNER only).
    /// </summary>
    private static async Task<IResult> VerifyChainAsync(
        HttpContext ctx,
        IAuthAuditLog audit,
        IUserRepository users,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var caller))
        {
            return Unauthorized();
        }

        var user = await users.FindByIdAsync(caller.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
        {
            return Results.Json(new { error = "forbidden", required = "OWNER" }, statusCode: 403);
        }

        var verification = await audit.VerifyChainAsync(maxEvents: null, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The verification result fields are copied one-to-one into the response. BrokenAt and the
        // two hash fields are passed through as given.
        return Results.Json(new
        {
            valid = verification.Valid,
            totalChecked = verification.TotalChecked,
            brokenAt = verification.BrokenAt,
            expectedHash = verification.ExpectedHash,
            actualHash = verification.ActualHash,
            elapsedMs = verification.ElapsedMs,
        });
    }

    /// <summary>
    /// GET /audit/auth/stats — total + breakdown 24h (OWNER only).
    /// </summary>
    private static async Task<IResult> StatsAsync(
        HttpContext ctx,
        IAuthAuditLog audit,
        IUserRepository users,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var caller))
        {
            return Unauthorized();
        }

        var user = await users.FindByIdAsync(caller.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
        {
            return Results.Json(new { error = "forbidden", required = "OWNER" }, statusCode: 403);
        }

        var total = await audit.CountTotalAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary needs each EventType to appear at most once in last24h. A repeated type
        // would throw before any response is written.
        var last24h = await audit.CountByTypeLast24hAsync(cancellationToken).ConfigureAwait(false);

        return Results.Json(new
        {
            totalEvents = total,
            last24h = last24h.ToDictionary(x => x.EventType, x => x.Count),
        });
    }

    /// <summary>
    /// Reads the session under the same "garbebex_session" key as AuthEndpoints; both must change
    /// together.
    /// </summary>
    private static bool TryGetUser(HttpContext ctx, out Session session)
    {
        // The null! placeholder satisfies the out parameter; callers read session only when this
        // method returns true.
        session = null!;
        // The key must match the one AuthEndpoints reads. A value stored under the key that is not
        // a Session is treated the same as a missing one.
        if (ctx.Items.TryGetValue("garbebex_session", out var v) &&
            v is Session s)
        {
            session = s;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Shared 401 body so that every handler here reports a missing session in the same shape.
    /// </summary>
    private static IResult Unauthorized() =>
        Results.Json(new { error = "unauthorized" }, statusCode: 401);
}
