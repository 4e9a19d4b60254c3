/*
 * Serves one internal POST route through which a scraper obtains a CCE session for a company,
 * authenticated by a shared service token rather than a user JWT. The handler checks the token
 * header against a configured secret, then validates the company id, then calls the session
 * service. It maps the service's exit code, or the exceptions it throws, onto distinct JSON bodies
 * and status codes, so the caller can tell login failures apart from vault, credential and
 * infrastructure errors.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Endpoints internos del scraper. Autenticados con
/// service-level token (header X-Garbebex-Scraper-Token) — NO user JWT.
/// </summary>
public static class CceInternalEndpoints
{
    private const string ScraperTokenHeader = "X-Garbebex-Scraper-Token";

    public static IEndpointRouteBuilder MapCceInternalEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/internal/cce/token", PostCceTokenAsync);
        return app;
    }

    /// <summary>
    /// Authorization runs before validation, so an unauthenticated caller gets 401 even with an
    /// empty company id, and nothing reaches the session service until both checks pass.
    /// </summary>
    private static async Task<IResult> PostCceTokenAsync(
        HttpContext http,
        CceTokenRequest req,
        ICceSessionService sessions,
        IConfiguration cfg,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("CceInternalEndpoints.PostToken");

        // Auth: scraper-level token.
        if (!AuthorizeScraper(http, cfg))
        {
            logger.LogWarning("Scraper token auth falló desde {RemoteIp}",
                http.Connection.RemoteIpAddress);
            return Results.Unauthorized();
        }

        if (req.Empresa == Guid.Empty)
        {
            // req.Empresa queda en Guid.Empty cuando el body omite el campo.
            // Devolvemos 400 explícito.
            return Results.BadRequest(new { error = "empresa_required" });
        }

        // The two specific catches come before the general one so they keep their own codes, 409
        // for a locked vault and 412 for a missing SOL credential; only other exceptions are
        // logged, and they get a bare 500.
        try
        {
            var result = await sessions.EstablishSessionAsync(req.Empresa, ct).ConfigureAwait(false);

            switch (result.ExitCode)
            {
                // The guard sends an OK result whose Session is null past this case to the default
                // branch, so it is answered with 502 instead of a body of nulls.
                case CceLoginExitCode.OK when result.Session is not null:
                    return Results.Json(new
                    {
                        jwtToken = result.Session.JwtToken,
                        jwtExp = result.Session.JwtExp,
                        jwtAudience = result.Session.JwtAudience,
                        f5Cookies = result.Session.F5Cookies,
                        userAgent = result.Session.UserAgent,
                        moduleUrl = result.Session.ModuleUrl,
                    });

                // All four login-failure cases answer 422 with a scraperStatus value; only this
                // one also marks that a retry risks a lockout.
                case CceLoginExitCode.InvalidClaveSol:
                    return Results.Json(new
                    {
                        error = "invalid_clave_sol",
                        spec = "no_retry_lockout_risk",
                        scraperStatus = "FAILED",
                    }, statusCode: 422);

                case CceLoginExitCode.Captcha:
                    return Results.Json(new
                    {
                        error = "captcha_detected",
                        scraperStatus = "FAILED_CAPTCHA",
                    }, statusCode: 422);

                case CceLoginExitCode.MFA:
                    return Results.Json(new
                    {
                        error = "mfa_detected",
                        scraperStatus = "FAILED",
                    }, statusCode: 422);

                case CceLoginExitCode.DataUpdateRequired:
                    // Interstitial de actualización de datos que el scraper no
                    // puede descartar: se reporta como fallo definitivo.
                    return Results.Json(new
                    {
                        error = "data_update_required",
                        spec = "interstitial_campanhaDatos_not_dismissable",
                        scraperStatus = "FAILED_DATA_UPDATE_REQUIRED",
                    }, statusCode: 422);

                case CceLoginExitCode.Other:
                // Other and any exit code not listed above return 502 and pass the subprocess
                // stderr log back to the caller.
                default:
                    return Results.Json(new
                    {
                        error = "scraper_subprocess_error",
                        stderr = result.StderrLog,
                    }, statusCode: 502);
            }
        }
        catch (VaultLockedException)
        {
            return Results.Json(new { error = "vault_locked" }, statusCode: 409);
        }
        catch (SolCredentialNotFoundException)
        {
            return Results.Json(
                new { error = "credentials_not_provisioned", message = "La empresa no tiene clave SOL activa. Completar /empresas/{id}/sol." },
                statusCode: 412);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "internal_cce_token_failed empresa={Empresa}", req.Empresa);
            return Results.Json(new { error = "internal" }, statusCode: 500);
        }
    }

    private static bool AuthorizeScraper(HttpContext http, IConfiguration cfg)
    {
        // The configuration key takes precedence; ?? only falls through on null, so a key set to
        // an empty string is not replaced by the environment variable and fails the check below.
        var expected = cfg["Garbebex:ScraperApiToken"]
            ?? Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_API_TOKEN");
        // With no secret configured, every request is refused rather than any token being
        // accepted.
        if (string.IsNullOrEmpty(expected))
        {
            return false;
        }

        var provided = http.Request.Headers[ScraperTokenHeader].FirstOrDefault();
        if (string.IsNullOrEmpty(provided))
        {
            return false;
        }

        // FixedTimeEquals compares the UTF-8 bytes without stopping at the first mismatch; inputs
        // of different lengths give false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(provided),
            Encoding.UTF8.GetBytes(expected));
    }
}

/// <summary>
/// The handler above reads only Empresa; RequestingJobId defaults to null.
/// </summary>
public sealed record CceTokenRequest(Guid Empresa, Guid? RequestingJobId = null);
