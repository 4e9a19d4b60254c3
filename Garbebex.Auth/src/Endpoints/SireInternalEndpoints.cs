/*
 * Hands the scraping service a company's SUNAT Bearer token over two internal routes, both gated
 * by AuthorizeScraper before ISireTokenService is called. The GET route turns service exceptions
 * into distinct status codes. The invalidate route passes the request on to the service and
 * answers 204, without catching exceptions itself.
 */
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Endpoints <c>/internal/sire/*</c> consumidos por el servicio de scraping SIRE.
/// Entregan el JWT Bearer OAuth de SUNAT de la empresa para que SIRE pueda
/// llamar sus GET/POST autenticados.
/// Auth: header <c>X-Garbebex-Scraper-Token</c> compartido entre los dos servicios.
/// El secret se toma de <c>Garbebex:ScraperApiToken</c> o de la env var
/// <c>GARBEBEX_SCRAPER_API_TOKEN</c>.
/// </summary>
public static class SireInternalEndpoints
{
    private const string ScraperTokenHeader = "X-Garbebex-Scraper-Token";

    public static IEndpointRouteBuilder MapSireInternalEndpoints(this IEndpointRouteBuilder app)
    {
        // The empresa handler parameter is bound by name from the query string on both routes.
        app.MapGet("/internal/sire/token", GetSireTokenAsync);
        app.MapPost("/internal/sire/token/invalidate", InvalidateSireTokenAsync);
        return app;
    }

    private static async Task<IResult> GetSireTokenAsync(
        HttpContext http,
        Guid empresa,
        ISireTokenService tokens,
        IConfiguration cfg,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("SireInternalEndpoints.GetToken");

        // Authorization runs before any token lookup, so an unauthorized caller never reaches the
        // vault or SUNAT.
        if (!AuthorizeScraper(http, cfg))
        {
            logger.LogWarning("Scraper token auth falló desde {RemoteIp}", http.Connection.RemoteIpAddress);
            return Results.Unauthorized();
        }

        try
        {
            var info = await tokens.GetTokenAsync(empresa, cancellationToken).ConfigureAwait(false);
            // tokenType is fixed to "Bearer" rather than taken from the service result.
            return Results.Json(new
            {
                accessToken = info.AccessToken,
                tokenType = "Bearer",
                expiresInSeconds = info.ExpiresInSeconds,
                obtainedAt = info.ObtainedAt,
            });
        }
        catch (VaultLockedException)
        {
            // A locked vault maps to 409, so the caller can tell it apart from missing credentials
            // (412) and a SUNAT rejection (502).
            return Results.Json(new { code = "vault_locked" }, statusCode: 409);
        }
        catch (SolCredentialNotFoundException)
        {
            return Results.Json(new
            {
                code = "credentials_not_provisioned",
                message = "La empresa no tiene clave SOL + cliente API. Completar /empresas/{id}/sol + /empresas/{id}/bootstrap-cliente-api.",
            }, statusCode: 412);
        }
        catch (SunatOAuth2Exception e)
        {
            // SUNAT's status and response body are passed back to the caller in the 502 payload.
            logger.LogWarning("SUNAT rechazó OAuth2 empresa={Empresa} status={Status}", empresa, e.HttpStatus);
            return Results.Json(new
            {
                code = "sunat_oauth2_error",
                httpStatus = e.HttpStatus,
                detail = e.Body,
            }, statusCode: 502);
        }
        catch (Exception e)
        {
            // The catch-all comes last so the specific catches above it take precedence; only this
            // case logs the full exception.
            logger.LogError(e, "internal_sire_token_failed empresa={Empresa}", empresa);
            return Results.Json(new { code = "internal" }, statusCode: 500);
        }
    }

    private static async Task<IResult> InvalidateSireTokenAsync(
        HttpContext http,
        Guid empresa,
        ISireTokenService tokens,
        IConfiguration cfg,
        CancellationToken cancellationToken)
    {
        if (!AuthorizeScraper(http, cfg))
        {
            return Results.Unauthorized();
        }

        // Exceptions thrown by InvalidateAsync are not caught here.
        await tokens.InvalidateAsync(empresa, cancellationToken).ConfigureAwait(false);
        return Results.NoContent();
    }

    private static bool AuthorizeScraper(HttpContext http, IConfiguration cfg)
    {
        // The configuration key takes priority. The environment variable is read only when the key
        // is null, so an empty configured value does not fall back.
        var token = cfg["Garbebex:ScraperApiToken"]
                    ?? Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_API_TOKEN");
        // With no secret configured, every request is rejected with 401.
        if (string.IsNullOrEmpty(token)) return false;

        var incoming = http.Request.Headers[ScraperTokenHeader].FirstOrDefault();
        if (string.IsNullOrEmpty(incoming)) return false;

        // Constant-time compare
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(incoming),
            System.Text.Encoding.UTF8.GetBytes(token));
    }
}
