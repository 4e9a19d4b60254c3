using System.Text.Json;
using Garbebex.Domain.DataSource;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Consumer of CCE scrape jobs.
///
/// Flow:
///   1. Poll Redis LIST garbebex:cce:jobs via RPOP.
///   2. Deserialize CceImportJob JSON.
///   3. Resolve ICceSyncService from DI and call SyncAsync.
///   4. Persist CceJob row: ESTADO, COMPLETED/FAILED/FAILED_CAPTCHA/FAILED_DATA_UPDATE_REQUIRED, timestamps.
///   5. Use EmpresaScopeMiddleware.WithSystemScopeAsync during DB ops (no HTTP request).
///   6. Publish the start and the end state on the job's channel (ICceJobEventPublisher) and record
///      the outcome in the cce source breaker, as CceImportResultConsumer does.
///
/// Error handling:
///   - Redis unavailable (IConnectionMultiplexer resolves null) → log info, exit loop.
///   - Unknown scraper exit code → mark FAILED with stderr detail.
///   - SyncAsync exception → mark FAILED, log error. Never crash the host.
/// </summary>
public sealed class CceSyncWorker : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _cfg;
    private readonly ILogger<CceSyncWorker> _logger;

    public CceSyncWorker(
        IServiceProvider services,
        Microsoft.Extensions.Configuration.IConfiguration cfg,
        ILogger<CceSyncWorker> logger)
    {
        _services = services;
        _cfg = cfg;
        _logger = logger;
    }

    // ---------------------------------------------------------------
    // Main loop
    // ---------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The provider is asked with GetService rather than GetRequiredService, so a host without
        // Redis registered leaves this worker idle instead of failing at startup.
        var redis = _services.GetService<IConnectionMultiplexer>();
        if (redis == null)
        {
            _logger.LogInformation("Redis no disponible — CceSyncWorker inactivo.");
            return;
        }

        var db = redis.GetDatabase();
        _logger.LogInformation("CceSyncWorker iniciado — consumiendo {Key}", CceRedisKeys.Jobs);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Poll the Redis LIST via RPOP (non-blocking).
            RedisValue raw;
            try
            {
                // RPOP removes the job before it runs, so a job that throws or is interrupted
                // later in processing is not put back on the list.
                raw = await db.ListRightPopAsync(CceRedisKeys.Jobs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RPOP de {Key} falló — reintento tras delay", CceRedisKeys.Jobs);
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            // An empty list yields a null RedisValue; waiting here keeps the loop from spinning on
            // RPOP when there is no work.
            if (!raw.HasValue)
            {
                // No jobs — idle with a lightweight poll interval.
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                // Any exception from a job is logged and the loop moves on, so one malformed or
                // failing job never stops consumption of the rest.
                await ProcessJobAsync(raw!, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CceSyncWorker: fallo procesando un job CCE.");
            }
        }
    }

    // ---------------------------------------------------------------
    // Job processor
    // ---------------------------------------------------------------

    /// <summary>Parses and executes a single CCE job JSON string.</summary>
    internal async Task ProcessJobAsync(string json, CancellationToken ct)
    {
        // Malformed JSON throws here and is caught by the loop's handler; a JSON null literal
        // comes back as null and is discarded below without a CceJob row.
        var job = JsonSerializer.Deserialize<CceImportJob>(json);

        // Without valid GUIDs there is no key to record an outcome under, so the job is dropped
        // with only a warning.
        if (job == null || !Guid.TryParse(job.JobId, out var jobId) || !Guid.TryParse(job.EmpresaId, out var empresaId))
        {
            _logger.LogWarning("CceSyncWorker: job CCE inválido — descartado.");
            return;
        }

        // Resolve path & tipos.
        var root = CceStaging.ResolveRoot(_cfg);
        var stagingDir = CceStaging.JobDir(root, empresaId, jobId);
        // Configuration wins over the environment variable, which wins over the built-in list of
        // consultation types.
        var tipos = _cfg["Garbebex:Cce:TiposConsulta"]
                    ?? Environment.GetEnvironmentVariable("GARBEBEX_CCE_TIPOS_DEFAULT")
                    ?? "10,11,12,13,14,15,16";

        // Both dates must parse as yyyy-MM-dd here; otherwise the job is recorded as FAILED.
        var periodosCsv = BuildPeriodosCsv(job.PeriodoInicio, job.PeriodoFin);
        if (periodosCsv is null)
        {
            _logger.LogWarning(
                "CceSyncWorker: período inválido job={JobId} ({Ini}..{Fin})",
                jobId, job.PeriodoInicio, job.PeriodoFin);
            await UpsertJobAsync(empresaId, jobId, job, estado: "FAILED", descargados: 0, "periodo_invalido", ct).ConfigureAwait(false);
            return;
        }

        await PublishAsync(jobId, "QUEUED", new { periodos = periodosCsv, tipos }, ct).ConfigureAwait(false);

        // Resolved from the root provider, not from a scope created for this job.
        var sync = _services.GetRequiredService<ICceSyncService>();
        Garbebex.Domain.Services.CceSyncResult result;
        try
        {
            result = await sync.SyncAsync(empresaId, tipos, periodosCsv, stagingDir, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CceSyncWorker: SyncAsync lanzó excepción job={JobId}", jobId);
            // The exception message is stored as the job's LastError, cut to 500 characters by
            // UpsertJobAsync.
            await UpsertJobAsync(empresaId, jobId, job, estado: "FAILED", descargados: 0, $"sync_exception: {ex.Message}", ct).ConfigureAwait(false);
            return;
        }

        // The mapped estado decides below whether FailCount rises and whether XmlIngestPending is
        // set.
        var (estado, failReason) = MapExit(result);

        // The downloaded count is stored even for failed runs, replacing any earlier value on the
        // row.
        await UpsertJobAsync(empresaId, jobId, job, estado, result.XmlDescargados, failReason, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "CceSyncWorker: job procesado job={JobId} estado={Estado} comprobantes={Total} descargados={Down} staging={Staging}",
            jobId, estado, result.ComprobantesTotal, result.XmlDescargados, stagingDir);
    }

    // ---------------------------------------------------------------
    // Exit code mapping
    // ---------------------------------------------------------------

    private static (string estado, string? failReason) MapExit(Garbebex.Domain.Services.CceSyncResult r) =>
        r.ExitCode switch
        {
            CceLoginExitCode.OK             => ("COMPLETED",                      null),
            CceLoginExitCode.InvalidClaveSol     => ("FAILED",                         "invalid_clave_sol"),
            CceLoginExitCode.Captcha             => ("FAILED_CAPTCHA",                 "captcha_detected"),
            CceLoginExitCode.MFA         => ("FAILED",                         "mfa_detected"),
            CceLoginExitCode.DataUpdateRequired  => ("FAILED_DATA_UPDATE_REQUIRED",   "data_update_required"),
            _                                    => ("FAILED",                         $"scraper_error: {r.StderrLog ?? "unknown"}"),
        };

    // ---------------------------------------------------------------
    // DB upsert
    // ---------------------------------------------------------------

    private async Task UpsertJobAsync(
        Guid empresaId,
        Guid jobId,
        CceImportJob job,
        string estado,
        int descargados,
        string? failReason,
        CancellationToken ct)
    {
        var breakers = _services.GetRequiredService<SourceBreakerRegistry>();
        if (estado == "COMPLETED")
            breakers.RecordSuccess(Fuente.SunatCce);
        else if (CceImportResultConsumer.EsFalloDisponibilidad(estado))
            breakers.RecordFailure(Fuente.SunatCce);

        // A fresh scope per write gives each outcome its own DbContext, disposed when this method
        // returns.
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        // System — no HTTP request, bypass RLS / tenant schema.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        var now = DateTimeOffset.UtcNow;
        // An unparsable date is stored as the default DateOnly so the outcome row is still written.
        DateOnly.TryParseExact(job.PeriodoInicio, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var periodoInicio);
        DateOnly.TryParseExact(job.PeriodoFin,    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var periodoFin);

        // Upsert by (EmpresaId, PeriodoInicio, PeriodoFin) to avoid duplicates on retry.
        var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // The row is matched on company and period only, not on jobId, so a later job for the
            // same range updates the existing row and keeps its original Id.
            var existing = await db.CceJobs
                .FirstOrDefaultAsync(j => j.EmpresaId == empresaId
                                       && j.PeriodoInicio == periodoInicio
                                       && j.PeriodoFin == periodoFin, ct)
                .ConfigureAwait(false);

            // Only COMPLETED counts as success; every FAILED variant takes the failure branches.
            var isCompleted = estado == "COMPLETED";

            if (existing == null)
            {
                // A new row starts with FailCount 1 even for terminal states, since the no-retry
                // exemption is applied only to existing rows.
                db.CceJobs.Add(new Garbebex.Domain.Entities.CceJob
                {
                    Id = jobId,
                    EmpresaId = empresaId,
                    PeriodoInicio = periodoInicio,
                    PeriodoFin = periodoFin,
                    Estado = estado,
                    ComprobantesDescargados = descargados,
                    FailCount = isCompleted ? 0 : 1,
                    LastError = Truncate(failReason, 500),
                    XmlIngestPending = isCompleted,
                    CreatedAt = now,
                    UpdatedAt = now,
                });
            }
            else
            {
                existing.Estado = estado;
                existing.ComprobantesDescargados = descargados;
                existing.LastError = Truncate(failReason, 500);
                existing.UpdatedAt = now;
                // Success clears the fail counter and re-arms ingestion by setting the pending
                // flag and clearing XmlIngestedAt.
                if (isCompleted)
                {
                    existing.FailCount = 0;
                    existing.XmlIngestPending = true;
                    existing.XmlIngestedAt = null;
                }
                else if (!IsTerminalNoRetry(estado))
                {
                    // The counter is capped at 10, so repeated failures never push it higher.
                    existing.FailCount = Math.Min(existing.FailCount + 1, 10);
                }
                // leave XmlIngestPending unchanged on FAILED — avoids re-triggering from a stale run
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The transaction is disposed even when save or commit throws; disposing without
            // commit rolls it back.
            await tx.DisposeAsync();
        }

        // Published only after commit, so listeners never see an end state that was rolled back.
        await PublishAsync(jobId, estado, new { comprobantes_descargados = descargados, error = failReason }, ct).ConfigureAwait(false);
    }

    private async Task PublishAsync(Guid jobId, string estado, object detail, CancellationToken ct)
    {
        var publisher = _services.GetService<ICceJobEventPublisher>();
        if (publisher is not null)
            await publisher.PublishProgressAsync(jobId, estado, JsonSerializer.Serialize(detail), ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Estados que NO retornan a la cola aunque el XML no se descargue:
    /// <c>FAILED_DATA_UPDATE_REQUIRED | FAILED_CAPTCHA | CANCELLED</c>.
    ///
    /// Cuando es terminal sin completar, NO incrementa <c>fail_count</c> (requiere
    /// intervención manual del usuario), para no penalizar y desperdiciar reintentos.
    /// </summary>
    private static bool IsTerminalNoRetry(string estado) =>
        estado == "FAILED_DATA_UPDATE_REQUIRED"
        || estado == "FAILED_CAPTCHA"
        || estado == "CANCELLED";

    /// <summary>
    /// Example: "2024-03-01" and "2024-03-31" become "01/03/2024:31/03/2024".
    /// </summary>
    private static string? BuildPeriodosCsv(string iniISO, string finISO)
    {
        // Format: dd/MM/yyyy:dd/MM/yyyy.
        if (!DateOnly.TryParseExact(iniISO, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ini) ||
            !DateOnly.TryParseExact(finISO, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fin))
            return null;
        return $"{ini:dd/MM/yyyy}:{fin:dd/MM/yyyy}";
    }

    /// <summary>
    /// A null reason stays null; only strings longer than max are cut.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is null || s.Length <= max ? s : s[..max];

    private static readonly TimeSpan IdlePollDelay = TimeSpan.FromSeconds(1);

    private static async Task DelayQuietly(CancellationToken ct)
    {
        // Cancellation ends the delay silently so the while condition can see the stop request and
        // exit.
        try { await Task.Delay(IdlePollDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* graceful shutdown */ }
    }
}
