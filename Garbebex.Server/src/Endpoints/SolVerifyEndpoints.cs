/*
 * Exposes one POST route that checks an empresa's stored SOL key against SUNAT and turns the
 * verifier's outcome into an HTTP reply. The caller's access to the empresa is checked first, and
 * the verifier is called only after that passes, so a denied caller never triggers a SUNAT check.
 */
using Garbebex.Auth;
using Garbebex.Auth.Endpoints;
using Garbebex.Domain.Services;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Slice 16.D. Checks the stored SOL key of an already-registered empresa against SUNAT.
/// Access to the empresa is required first (see <c>VaultEndpoints.TryRequireEmpresaAccessAsync</c>).
/// </summary>
public static class SolVerifyEndpoints
{
    public static IEndpointRouteBuilder MapSolVerifyEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/empresas/{id:guid}/sol/verify", VerifyAsync);
        return app;
    }

    private static async Task<IResult> VerifyAsync(
        HttpContext httpCtx,
        Guid id,
        IUserEmpresaAccessRepository accessRepo,
        ISolCredentialVerifier verifier,
        CancellationToken ct)
    {
        var (allowed, _, earlyResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!allowed)
        {
            // The access check is relied on to supply its own denial result whenever it reports
            // not allowed, hence the null-forgiving operator.
            return earlyResult!;
        }

        var result = await verifier.VerifyClaveAsync(id, ct).ConfigureAwait(false);
        // Valid and invalid keys both answer 200 because the check itself completed; a missing
        // credential is 404, and any other outcome falls to 503.
        return result switch
        {
            ClaveVerificationResult.Valida => Results.Ok(new { status = "valida", message = "La clave SOL es válida." }),
            ClaveVerificationResult.ClaveInvalida => Results.Ok(new { status = "clave_invalida", message = "La clave SOL ya no es válida — actualizala en el alta de la empresa." }),
            ClaveVerificationResult.SinCredencial => Results.Json(new { error = "sin_credencial", status = "sin_credencial", message = "No hay credencial SOL/app de API para esta empresa." }, statusCode: 404),
            _ => Results.Json(new { error = "sunat_no_disponible", status = "sunat_no_disponible", message = "No se pudo verificar — SUNAT no disponible. Reintentá más tarde." }, statusCode: 503),
        };
    }
}
