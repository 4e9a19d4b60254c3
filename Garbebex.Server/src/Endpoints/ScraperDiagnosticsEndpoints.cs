/*
 * Exposes the platform-wide scraper's health and a restart trigger, both gated by RequireOwner.
 * RequireOwner returns a ready error result, or null when the caller may proceed. Health fields
 * from IScraperProcessManager are renamed to snake_case keys, and the restart endpoint reports the
 * manager's boolean as is.
 */
using System.Security.Claims;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints de diagnostico del scraper Node.js (sop-scraper). Universal state:
/// el scraper es servicio compartido por toda la plataforma (1 instalacion por
/// VPS), no multi-empresa. Pero son endpoints sensibles (restart del proceso) —
/// gated por rol OWNER.
/// </summary>
public static class ScraperDiagnosticsEndpoints
{
	public static IEndpointRouteBuilder MapScraperDiagnosticsEndpoints(this IEndpointRouteBuilder app)
	{
		app.MapGet("/diagnostics/scraper", GetScraperHealthAsync);
		app.MapPost("/diagnostics/scraper/restart", PostRestartAsync);
		return app;
	}

	private static async Task<IResult> GetScraperHealthAsync(
		HttpContext ctx,
		IScraperProcessManager mgr,
		CancellationToken ct)
	{
		// The guard runs before any call to the manager, so a request without an OWNER role never
		// reaches the scraper.
		var guard = RequireOwner(ctx);
		if (guard is not null)
		{
			return guard;
		}

		var health = await mgr.GetHealthAsync(ct).ConfigureAwait(false);
		return Results.Ok(new
		{
			service_running = health.ServiceRunning,
			version = health.Version,
			build = health.Build,
			running_since = health.RunningSince,
			pending_jobs_count = health.PendingJobsCount,
			last_job_processed_at = health.LastJobProcessedAt,
			last_error = health.LastError,
		});
	}

	private static async Task<IResult> PostRestartAsync(
		HttpContext ctx,
		IScraperProcessManager mgr,
		CancellationToken ct)
	{
		var guard = RequireOwner(ctx);
		if (guard is not null)
		{
			return guard;
		}

		// A false result from RestartAsync still returns 200, so callers must read
		// restart_requested to see the outcome.
		var ok = await mgr.RestartAsync(ct).ConfigureAwait(false);
		return Results.Ok(new { restart_requested = ok });
	}

	/// <summary>
	/// Checks identity before role. A missing sub or NameIdentifier claim gives 401, and any role
	/// other than exactly OWNER, compared case-sensitively, gives 403 naming the required role.
	/// </summary>
	private static IResult? RequireOwner(HttpContext ctx)
	{
		var sub = ctx.User?.FindFirst("sub")?.Value
			?? ctx.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
		if (string.IsNullOrEmpty(sub))
		{
			return Results.Unauthorized();
		}

		var role = ctx.User?.FindFirst("role")?.Value
			?? ctx.User?.FindFirst(ClaimTypes.Role)?.Value;
		if (!string.Equals(role, "OWNER", StringComparison.Ordinal))
		{
			return Results.Json(new { error = "forbidden", required = "OWNER" }, statusCode: StatusCodes.Status403Forbidden);
		}

		// Null signals that both checks passed, and each caller then continues to the manager.
		return null;
	}
}
