/*
 * Serves internal routes for scraper processes, and every handler first checks a shared token
 * through AuthorizeScraper. One route lists the empresa ids that have an undeleted SOL credential
 * row. Another returns the decrypted clave for one empresa and one of two allowed operations,
 * obtained through the vault. Two more take JSON batches and write them row by row with raw
 * Postgres upserts, counting outcomes instead of failing the whole request. Each handler calls
 * EmpresaScopeMiddleware.WithSystemScopeAsync on the context it will use before it queries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Auth;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints internos que usan los scrapers para obtener credenciales SOL
/// descifradas y persistir notifications/sunafil detectados.
///
/// Auth: header `X-Garbebex-Scraper-Token` validado contra
/// <c>Garbebex:ScraperApiToken</c> en appsettings/env var.
///   - lee credenciales a través del Vault,
///   - expone endpoints internos,
///   - persiste notifications/sunafil con upsert tolerante a duplicados.
/// </summary>
public static class PortalInternalEndpoints
{
    private const string ScraperTokenHeader = "X-Garbebex-Scraper-Token";

    /// <summary>
    /// Registers four routes with no framework authorization attached, so each handler checks the
    /// token itself; it returns the builder so the caller can keep chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapPortalInternalEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/internal/empresas/active-with-sol", GetActiveWithSolAsync);
        // The guid constraint keeps a non-GUID segment from matching this route, and the operation
        // parameter is not in the template, so minimal APIs bind it from the query string.
        app.MapGet("/internal/empresas/{empresa:guid}/portal-credentials", GetPortalCredentialsAsync);
        app.MapPost("/internal/notifications/upsert", UpsertNotificationsAsync);
        app.MapPost("/internal/sunafil/upsert", UpsertSunafilAsync);
        return app;
    }

    private static async Task<IResult> GetActiveWithSolAsync(
        HttpContext http,
        IConfiguration cfg,
        IServiceScopeFactory scopeFactory,
        CancellationToken ct)
    {
        if (!AuthorizeScraper(http, cfg)) return Results.Unauthorized();

        // Creates a scope of its own, so this DbContext is separate from the request's and is
        // disposed when the method returns.
        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);
        // SqlQueryRaw of a scalar type reads a column named Value, which is why the id is aliased;
        // the only filter is deleted_at, and no rows yield an empty array.
        var ids = await db.Database.SqlQueryRaw<Guid>(
                "SELECT empresa_id AS \"Value\" FROM garbebex_core.sol_credentials WHERE deleted_at IS NULL")
            .ToListAsync(ct).ConfigureAwait(false);
        return Results.Ok(new { empresas = ids });
    }

    private static async Task<IResult> GetPortalCredentialsAsync(
        HttpContext http,
        Guid empresa,
        string operation,
        IConfiguration cfg,
        ISolVault vault,
        ISolCredentialRepository solRepo,
        GarbebexDbContext db,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("PortalInternalEndpoints.GetCredentials");
        if (!AuthorizeScraper(http, cfg))
        {
            logger.LogWarning("Portal-credentials auth falló desde {RemoteIp}", http.Connection.RemoteIpAddress);
            return Results.Unauthorized();
        }

        // Only these two exact, case-sensitive strings pass; anything else gets a 400 listing
        // them, before the database or vault is touched.
        if (operation is not ("SCRAPE_BUZON_SOL" or "SCRAPE_SUNAFIL"))
        {
            return Results.Json(new
            {
                error = "invalid_operation",
                valid = new[] { "SCRAPE_BUZON_SOL", "SCRAPE_SUNAFIL" },
            }, statusCode: StatusCodes.Status400BadRequest);
        }

        try
        {
            await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);
            // A missing credential becomes the not-found exception, so it is answered by the 412
            // branch below rather than the generic 500.
            var cred = await solRepo.GetActiveByEmpresaIdAsync(empresa, ct).ConfigureAwait(false)
                ?? throw new Garbebex.Auth.Vault.Exceptions.SolCredentialNotFoundException(empresa);

            // The vault receives the empresa and operation and passes the decrypted clave into the
            // callback; the response is built inside the callback and comes back as UseAsync's
            // result.
            var result = await vault.UseAsync(empresa, operation, async (claveSol, innerCt) =>
            {
                // No-op await that only makes the lambda async; the inner token is not used.
                await Task.CompletedTask.ConfigureAwait(false);
                return new PortalCredentialsResponse(
                    ruc: cred.Ruc,
                    usuario: cred.UsuarioSol,
                    clave_sol: claveSol);
            }, ct).ConfigureAwait(false);

            return Results.Json(result);
        }
        catch (Garbebex.Auth.Vault.Exceptions.VaultLockedException)
        {
            // A locked vault maps to 409 so the scraper can tell it apart from missing credentials
            // (412) and other errors (500).
            return Results.Json(new { error = "vault_locked" },
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (Garbebex.Auth.Vault.Exceptions.SolCredentialNotFoundException)
        {
            return Results.Json(new { error = "credentials_not_provisioned" },
                statusCode: StatusCodes.Status412PreconditionFailed);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the empresa id, while the response carries only a
            // generic code.
            logger.LogError(ex, "portal_credentials_failed empresa={Empresa}", empresa);
            return Results.Json(new { error = "internal" },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> UpsertNotificationsAsync(
        HttpContext http,
        IConfiguration cfg,
        IServiceScopeFactory scopeFactory,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("PortalInternalEndpoints.UpsertNotifications");
        if (!AuthorizeScraper(http, cfg)) return Results.Unauthorized();

        NotificationsBatchRequest? body;
        try
        {
            // Default serializer options match property names case-sensitively, so the JSON keys
            // must be spelled as EmpresaId, Items and so on.
            body = await JsonSerializer.DeserializeAsync<NotificationsBatchRequest>(
                http.Request.Body, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
        }
        // An empty Items list passes this check and just returns zero counts.
        if (body is null || body.Items is null || body.EmpresaId == Guid.Empty)
        {
            return Results.Json(new { error = "missing_fields" }, statusCode: StatusCodes.Status400BadRequest);
        }

        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        var inserted = 0;
        var skipped = 0;
        var nuevosRequerimientos = new List<Guid>();
        foreach (var item in body.Items)
        {
            // A SHA-256 digest in hex is 64 characters, which decode to the 32 bytes stored in
            // raw_html_sha256; any other length counts as skipped.
            if (item.Sha256Hex is null || item.Sha256Hex.Length != 64) { skipped++; continue; }
            byte[] sha = Convert.FromHexString(item.Sha256Hex);

            try
            {
                var newId = Guid.NewGuid();
                // A notification already stored under the same empresa and numero_notif is left
                // untouched and RETURNING yields no row, so resending a batch inserts nothing and
                // skips every item.
                var sql = @"INSERT INTO garbebex_core.sunat_notifications
                    (id, empresa_id, numero_notif, fecha_emision, tipo, asunto, descripcion, pdf_url, raw_html_sha256, deadline_at, detected_at)
                    VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10})
                    ON CONFLICT (empresa_id, numero_notif) DO NOTHING
                    RETURNING id AS ""Value""";
                // The numbered placeholders become parameters in argument order; nullable values
                // go as DBNull.Value, and times are converted to UTC, e.g. 10:00 at -05:00 is sent
                // as 15:00 at +00:00.
                var ids = await db.Database.SqlQueryRaw<Guid>(sql,
                        newId, body.EmpresaId, item.NumeroNotif, item.FechaEmision.ToUniversalTime(),
                        item.Tipo, item.Asunto, (object?)item.Descripcion ?? DBNull.Value,
                        (object?)item.PdfUrl ?? DBNull.Value, sha,
                        (object?)item.DeadlineAt?.ToUniversalTime() ?? DBNull.Value, DateTimeOffset.UtcNow)
                    .ToListAsync(ct).ConfigureAwait(false);
                if (ids.Count > 0)
                {
                    // Only a returned row counts as an insert, and its id is the newId just
                    // generated; the Tipo check is ordinal, so its case must match exactly.
                    inserted++;
                    // Los requerimientos nuevos se devuelven para procesarlos aparte.
                    if (string.Equals(item.Tipo, "REQUERIMIENTO", StringComparison.Ordinal))
                        nuevosRequerimientos.Add(ids[0]);
                }
                else skipped++;
            }
            catch (Exception ex)
            {
                // One bad item does not stop the batch, and earlier items stay inserted because
                // each statement runs on its own.
                logger.LogWarning(ex, "upsert notification falló numero_notif={NumeroNotif}", item.NumeroNotif);
                skipped++;
            }
        }
        // For example, one new REQUERIMIENTO, one duplicate and one item with a short hash give
        // inserted 1, skipped 2 and a single id in nuevosRequerimientos.
        return Results.Ok(new { inserted, skipped, nuevosRequerimientos });
    }

    private static async Task<IResult> UpsertSunafilAsync(
        HttpContext http,
        IConfiguration cfg,
        IServiceScopeFactory scopeFactory,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("PortalInternalEndpoints.UpsertSunafil");
        if (!AuthorizeScraper(http, cfg)) return Results.Unauthorized();

        SunafilBatchRequest? body;
        try
        {
            body = await JsonSerializer.DeserializeAsync<SunafilBatchRequest>(
                http.Request.Body, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
        }
        if (body is null || body.Items is null || body.EmpresaId == Guid.Empty)
        {
            return Results.Json(new { error = "missing_fields" }, statusCode: StatusCodes.Status400BadRequest);
        }

        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        var inserted = 0; var updated = 0;
        foreach (var item in body.Items)
        {
            // Items with a missing or wrong-length hash are dropped and counted in neither total.
            if (item.Sha256Hex is null || item.Sha256Hex.Length != 64) continue;
            byte[] sha = Convert.FromHexString(item.Sha256Hex);

            try
            {
                // On conflict the existing row keeps its id, empresa_id, tipo_registro and
                // per_tributario, so newId is discarded, and a null per_tributario matches an
                // existing empty one.
                var newId = Guid.NewGuid();
                // INSERT ... ON CONFLICT DO UPDATE — Postgres NULLS NOT DISTINCT no soportable con expression del índice; usamos COALESCE explicito.
                var sql = @"INSERT INTO garbebex_core.sunafil_registros
                    (id, empresa_id, tipo_registro, per_tributario, estado, ultima_actualizacion, raw_html_sha256, detected_at)
                    VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})
                    ON CONFLICT (empresa_id, tipo_registro, COALESCE(per_tributario, ''))
                    DO UPDATE SET
                      estado = EXCLUDED.estado,
                      ultima_actualizacion = EXCLUDED.ultima_actualizacion,
                      raw_html_sha256 = EXCLUDED.raw_html_sha256,
                      detected_at = EXCLUDED.detected_at
                    RETURNING (xmax = 0) AS ""Value""";
                // In Postgres xmax is 0 on a freshly inserted row and nonzero on one rewritten by
                // the DO UPDATE path, so the returned bool separates inserts from updates.
                var rows = await db.Database.SqlQueryRaw<bool>(sql,
                        newId, body.EmpresaId, item.TipoRegistro,
                        (object?)item.PerTributario ?? DBNull.Value,
                        item.Estado,
                        (object?)item.UltimaActualizacion?.ToUniversalTime() ?? DBNull.Value,
                        sha, DateTimeOffset.UtcNow)
                    .ToListAsync(ct).ConfigureAwait(false);
                // Any result other than a single true row, including no row, is counted as an
                // update.
                if (rows.Count > 0 && rows[0]) inserted++; else updated++;
            }
            catch (Exception ex)
            {
                // A failed item is logged and counted in neither total.
                logger.LogWarning(ex, "upsert sunafil falló tipo={Tipo}", item.TipoRegistro);
            }
        }
        // For example, a batch with two new registros and one already stored returns inserted 2,
        // updated 1.
        return Results.Ok(new { inserted, updated });
    }

    private static bool AuthorizeScraper(HttpContext http, IConfiguration cfg)
    {
        // A configured value takes precedence over the environment variable; if both are absent or
        // empty, every request is rejected.
        var expected = cfg["Garbebex:ScraperApiToken"]
            ?? Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_API_TOKEN");
        if (string.IsNullOrEmpty(expected)) return false;
        var provided = http.Request.Headers[ScraperTokenHeader].FirstOrDefault();
        if (string.IsNullOrEmpty(provided)) return false;
        // Comparación constante para evitar timing leaks.
        var a = Encoding.UTF8.GetBytes(provided);
        var b = Encoding.UTF8.GetBytes(expected);
        // FixedTimeEquals returns false at once for byte arrays of different lengths, so only the
        // length of the tokens can affect its timing.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// The lower-case parameter names become the JSON keys ruc, usuario and clave_sol.
    /// </summary>
    private sealed record PortalCredentialsResponse(string ruc, string usuario, string clave_sol);

    private sealed class NotificationsBatchRequest
    {
        public Guid EmpresaId { get; set; }
        public List<NotificationItem>? Items { get; set; }
    }
    private sealed class NotificationItem
    {
        /// <summary>
        /// A missing NumeroNotif stays an empty string and is inserted as such, so it takes part in
        /// the conflict key.
        /// </summary>
        public string NumeroNotif { get; set; } = string.Empty;
        /// <summary>
        /// If absent, this stays DateTimeOffset.MinValue, which is what gets converted and stored.
        /// </summary>
        public DateTimeOffset FechaEmision { get; set; }
        public string Tipo { get; set; } = string.Empty;
        public string Asunto { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        public string? PdfUrl { get; set; }
        public DateTimeOffset? DeadlineAt { get; set; }
        public string? Sha256Hex { get; set; }
    }

    private sealed class SunafilBatchRequest
    {
        public Guid EmpresaId { get; set; }
        public List<SunafilItem>? Items { get; set; }
    }
    private sealed class SunafilItem
    {
        public string TipoRegistro { get; set; } = string.Empty;
        /// <summary>
        /// A null value is stored as NULL, but the conflict target treats it as an empty string.
        /// </summary>
        public string? PerTributario { get; set; }
        public string Estado { get; set; } = string.Empty;
        public DateTimeOffset? UltimaActualizacion { get; set; }
        public string? Sha256Hex { get; set; }
    }
}
