/*
 * Lets an owner push the circuit breaker of the SIRE or CCE data source open, or send it a
 * success, through the shared breaker registry. Both routes share one handler that checks the
 * enable flag, then the OWNER role, then the source name, and replies with the resulting state and
 * the registry's health snapshot.
 */
using Garbebex.Domain.DataSource;
using Garbebex.Infrastructure.DataSource;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Slice 16.H — manual trip/reset points for a data source's circuit breaker.
/// OWNER-only, plus a dedicated env var as a second gate: the whole surface 404s
/// unless GARBEBEX_DIAGNOSTICS_BREAKER_TOGGLE=true.
/// </summary>
public static class SourceDiagnosticEndpoints
{
    private const string EnableEnvVar = "GARBEBEX_DIAGNOSTICS_BREAKER_TOGGLE";

    public static IEndpointRouteBuilder MapSourceDiagnosticEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/diagnostics/sources/{fuente}/trip", (HttpContext ctx, string fuente, SourceBreakerRegistry reg) => Toggle(ctx, fuente, reg, forceOpen: true));
        app.MapPost("/diagnostics/sources/{fuente}/reset", (HttpContext ctx, string fuente, SourceBreakerRegistry reg) => Toggle(ctx, fuente, reg, forceOpen: false));
        return app;
    }

    private static IResult Toggle(HttpContext ctx, string fuente, SourceBreakerRegistry reg, bool forceOpen)
    {
        // The flag is checked before the role, so when it is off every caller gets 404 and the
        // routes look absent rather than forbidden.
        if (!string.Equals(Environment.GetEnvironmentVariable(EnableEnvVar), "true", StringComparison.OrdinalIgnoreCase))
        {
            return Results.StatusCode(StatusCodes.Status404NotFound);
        }

        // Reads the short role claim or the full role claim URI; with no user or no claim the role
        // is null and the caller gets 403, and the match is case-sensitive.
        var role = ctx.User?.FindFirst("role")?.Value ?? ctx.User?.FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value;
        if (!string.Equals(role, "OWNER", StringComparison.Ordinal))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        if (!TryParseFuente(fuente, out var fuenteEnum))
        {
            return Results.Json(new { error = "fuente_invalida", message = "usar 'sire' o 'cce'" }, statusCode: 400);
        }

        if (forceOpen)
        {
            // Records failures one at a time and stops as soon as the breaker reports Open or
            // after ten; a breaker already Open gets none.
            for (var i = 0; i < 10 && reg.State(fuenteEnum) != SourceCircuitBreaker.CircuitState.Open; i++)
            {
                reg.RecordFailure(fuenteEnum);
            }
        }
        else
        {
            reg.RecordSuccess(fuenteEnum);
        }

        return Results.Ok(new { fuente, state = reg.State(fuenteEnum).ToString(), health = reg.HealthSnapshot() });
    }

    private static bool TryParseFuente(string? raw, out Fuente fuente)
    {
        // Matching ignores case, so 'SIRE' and 'Cce' are accepted, while null falls to the default
        // branch.
        switch (raw?.ToLowerInvariant())
        {
            case "sire":
                fuente = Fuente.SunatSire;
                return true;
            case "cce":
                fuente = Fuente.SunatCce;
                return true;
            default:
                fuente = default;
                return false;
        }
    }
}
