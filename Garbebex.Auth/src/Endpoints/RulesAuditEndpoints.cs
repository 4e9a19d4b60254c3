/*
 * Exposes the rules audit log to owners through a paged listing of events with their hash links
 * and a check of the whole hash chain. Both handlers share one gate before they touch the log.
 * Each reads the session placed in HttpContext.Items, loads that session's user and requires the
 * OWNER role. The listing uses CreatedAt as a cursor. The verify route reports either the chain
 * tip or the point where the chain breaks.
 */
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Garbebex.Auth.Endpoints;

public static class RulesAuditEndpoints
{
    public static IEndpointRouteBuilder MapRulesAuditEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/audit/rules", GetRulesEventsAsync);
        app.MapGet("/audit/rules/verify-chain", VerifyRulesChainAsync);
        return app;
    }

    private static async Task<IResult> GetRulesEventsAsync(
        HttpContext ctx,
        IRulesAuditLog audit,
        IUserRepository users,
        string? eventType,
        int? limit,
        DateTimeOffset? before,
        CancellationToken cancellationToken)
    {
        // The session is expected in HttpContext.Items under "garbebex_session"; without it the
        // request is 401 before any lookup.
        if (!TryGetUser(ctx, out var session))
            return Unauthorized();

        // A session whose user no longer exists gets the same 403 as a user who is not an owner.
        var user = await users.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
            return TypedResults.Json(new { error = "forbidden", expected = "OWNER" }, statusCode: 403);

        // limit defaults to 50 and is clamped to 1..500. before and eventType go straight to the
        // log as the cursor and the filter.
        var clampedLimit = Math.Clamp(limit ?? 50, 1, 500);
        var rows = await audit.GetPagedAsync(clampedLimit, before, eventType, cancellationToken).ConfigureAwait(false);
        // Only a full page produces a cursor, taken from the last row's CreatedAt. With limit 50,
        // a result of 50 rows sets nextBefore and a result of 30 rows leaves it null.
        var nextBefore = rows.Count == clampedLimit
            ? (DateTimeOffset?)rows[^1].CreatedAt
            : null;

        // Each stored PayloadJson is parsed back into a JSON value, so the payload is embedded as
        // an object rather than an escaped string.
        return TypedResults.Json(new
        {
            events = rows.Select(e => new
            {
                id = e.Id,
                eventType = e.EventType,
                createdAt = e.CreatedAt,
                payload = JsonSerializer.Deserialize<object?>(e.PayloadJson),
                prevHash = e.PrevHash,
                hash = e.Hash,
            }),
            nextBefore,
        });
    }

    private static async Task<IResult> VerifyRulesChainAsync(
        HttpContext ctx,
        IRulesAuditLog audit,
        IUserRepository users,
        long? maxEvents,
        CancellationToken cancellationToken)
    {
        if (!TryGetUser(ctx, out var session))
            return Unauthorized();

        var user = await users.FindByIdAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Role != UserRole.OWNER)
            return TypedResults.Json(new { error = "forbidden", expected = "OWNER" }, statusCode: 403);

        // Wall time is measured around the call so there is a fallback duration.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = await audit.VerifyChainAsync(maxEvents, cancellationToken).ConfigureAwait(false);
        sw.Stop();

        // The log's own ElapsedMs is preferred when positive; zero or less falls back to the
        // stopwatch reading.
        var elapsedMs = result.ElapsedMs > 0 ? result.ElapsedMs : sw.ElapsedMilliseconds;
        // A valid chain reports its tip as ActualHash under the name tipHash. A broken chain
        // instead reports BrokenAt together with the expected and actual hashes.
        if (result.Valid)
        {
            return TypedResults.Json(new
            {
                valid = true,
                totalChecked = result.TotalChecked,
                tipHash = result.ActualHash,
                elapsedMs,
            });
        }

        return TypedResults.Json(new
        {
            valid = false,
            totalChecked = result.TotalChecked,
            brokenAt = result.BrokenAt,
            expectedHash = result.ExpectedHash,
            actualHash = result.ActualHash,
            elapsedMs,
        });
    }

    /// <summary>
    /// Succeeds only when the item exists and is a Session. On false the out value is null and
    /// callers return 401 without using it.
    /// </summary>
    private static bool TryGetUser(HttpContext ctx, out Session session)
    {
        session = null!;
        if (ctx.Items.TryGetValue("garbebex_session", out var value)
            && value is Session authenticatedUser)
        {
            session = authenticatedUser;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared 401 body that both handlers return when no session is present.
    /// </summary>
    private static IResult Unauthorized()
        => TypedResults.Json(new { error = "unauthorized" }, statusCode: 401);
}
