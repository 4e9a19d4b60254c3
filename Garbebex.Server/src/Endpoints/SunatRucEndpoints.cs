/*
 * Serves a public SUNAT padrón lookup by RUC. It validates the path value, reads an optional force
 * flag, hands both to the RUC service and maps the service's error code to an HTTP reply; a
 * success returns the company fields and whether they came from cache.
 */
using System.Text.RegularExpressions;
using Garbebex.Infrastructure.Sunat;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// GET /sunat/ruc/{ruc} — lookup the public SUNAT padrón for ANY RUC (supplier,
/// client, own company).
/// </summary>
public static class SunatRucEndpoints
{
    /// <summary>
    /// Exactly eleven ASCII digits; shorter or longer values, letters and spaces are rejected
    /// before the service is called.
    /// </summary>
    private static readonly Regex RucPattern = new("^[0-9]{11}$", RegexOptions.Compiled);

    public static IEndpointRouteBuilder MapSunatRucEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/sunat/ruc/{ruc}", GetByRucAsync);
        return app;
    }

    private static async Task<IResult> GetByRucAsync(
        string ruc,
        HttpContext ctx,
        ISunatRucService service,
        CancellationToken cancellationToken)
    {
        if (!RucPattern.IsMatch(ruc))
        {
            return Results.Json(new { error = "invalid_ruc", message = "El RUC debe ser 11 dígitos numéricos." }, statusCode: StatusCodes.Status400BadRequest);
        }

        // Force is true only when the query holds a value that bool.TryParse reads as true, such
        // as ?force=true or ?force=True; ?force=1, an empty value or no parameter leaves it false.
        var force = ctx.Request.Query.TryGetValue("force", out var forceRaw)
            && bool.TryParse(forceRaw, out var forceParsed)
            && forceParsed;

        var result = await service.LookupAsync(ruc, force, cancellationToken).ConfigureAwait(false);

        return result.Error switch
        {
            SunatRucLookupError.None when result.Info is { } info => Results.Json(new
            {
                ruc = info.Ruc,
                razonSocial = info.RazonSocial,
                estado = info.Estado,
                condicion = info.Condicion,
                tipoContribuyente = info.TipoContribuyente,
                nombreComercial = info.NombreComercial,
                fechaInscripcion = info.FechaInscripcion,
                domicilioFiscal = info.DomicilioFiscal,
                fetchedAt = info.FetchedAt,
                fromCache = result.FromCache,
            }),
            SunatRucLookupError.InvalidRuc => Results.Json(new { error = "invalid_ruc" }, statusCode: StatusCodes.Status400BadRequest),
            SunatRucLookupError.NotFound => Results.Json(new { error = "ruc_not_found", message = "El RUC no existe en el padrón de SUNAT." }, statusCode: StatusCodes.Status404NotFound),
            SunatRucLookupError.CaptchaRequired => Results.Json(new { error = "captcha_required", manualEntryAllowed = true, message = "SUNAT solicitó captcha. Ingresá razón social manualmente." }, statusCode: StatusCodes.Status503ServiceUnavailable),
            SunatRucLookupError.PortalChanged => Results.Json(new { error = "portal_changed", message = "El layout de SUNAT cambió. Reportá al equipo de Garbebex." }, statusCode: StatusCodes.Status502BadGateway),
            SunatRucLookupError.Timeout or SunatRucLookupError.SunatUnavailable => Results.Json(new { error = "sunat_unavailable", message = "SUNAT no respondió a tiempo. Reintentá en unos segundos." }, statusCode: StatusCodes.Status504GatewayTimeout),
            _ => Results.Json(new { error = "sunat_unavailable", message = "SUNAT no respondió a tiempo. Reintentá en unos segundos." }, statusCode: StatusCodes.Status504GatewayTimeout),
        };
    }
}
