using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// task-cce-012 (Fase 3): HostedService que poll cada N segundos los jobs CCE
/// completados con xml_ingest_pending=true y invoca XmlIngestor para procesar.
///
/// Cada job corre dentro de su propio DI scope. El worker es single-threaded
/// por motivo de simplicidad.
///
/// Lifecycle:
///   - StartAsync: el host invoca ExecuteAsync en background
///   - ExecuteAsync: loop infinito que sale al recibir CancellationToken
///   - Cada iter: poll DB → para cada job, crea scope + invoca XmlIngestor.IngestJobAsync
///   - Si XmlIngestor lanza: log error, xml_ingest_pending sigue true (el worker
///     reintenta en la próxima vuelta).
///   - Al ingest exitoso (sin rejects o errors): cleanup del staging y emit evento.
/// </summary>
public sealed class XmlIngestWorker : BackgroundService
{
    /// <summary>
    /// This fixed pause also follows a failed poll, so errors are retried every 30 seconds at most.
    /// </summary>
    private static readonly TimeSpan IdlePollDelay = TimeSpan.FromSeconds(30);

    private readonly IServiceProvider _services;
    private readonly IConfiguration _cfg;
    private readonly ILogger<XmlIngestWorker> _logger;

    public XmlIngestWorker(
        IServiceProvider services,
        IConfiguration cfg,
        ILogger<XmlIngestWorker> logger)
    {
        _services = services;
        _cfg = cfg;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("XmlIngestWorker iniciado — poll cada {Delay}s", IdlePollDelay.TotalSeconds);

        // A failure in one poll is logged and the loop continues. Only cancellation ends the
        // worker.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "XmlIngestWorker poll falló — reintento en {Delay}s", IdlePollDelay.TotalSeconds);
            }

            try
            {
                // Cancellation during the wait exits the loop cleanly instead of raising the
                // exception to the host.
                await Task.Delay(IdlePollDelay, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task PollOnceAsync(CancellationToken ct)
    {
        // Scope principal: leer la lista de jobs pendientes con bypass RLS como
        // background process (sin empresa header — acceso cross-empresa).
        await using var scope0 = _services.CreateAsyncScope();
        var db0 = scope0.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db0, ct).ConfigureAwait(false);

        // At most 5 jobs are taken per pass, oldest update first. A larger backlog drains 5 jobs
        // every 30 seconds, e.g. 20 jobs take four passes.
        var pendingJobs = await db0.CceJobs
            .Where(j => j.Estado == "COMPLETED" && j.XmlIngestPending)
            .OrderBy(j => j.UpdatedAt)
            .Take(5)                                 // procesar lote pequeño por vuelta para no bloquear
            .Select(j => new { j.Id, j.EmpresaId, j.PeriodoInicio, j.PeriodoFin })
            .ToListAsync(ct).ConfigureAwait(false);

        if (pendingJobs.Count == 0) return;

        _logger.LogInformation("XmlIngestWorker: {Count} jobs pendientes de ingest", pendingJobs.Count);

        foreach (var job in pendingJobs)
        {
            // Jobs are processed one after another, and each gets its own scope and DbContext, so
            // one job's tracked changes never mix with another's.
            await ProcessOneJobAsync(job.Id, job.EmpresaId, ct).ConfigureAwait(false);
        }
    }

    private async Task ProcessOneJobAsync(Guid jobId, Guid empresaId, CancellationToken ct)
    {
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        // El worker es background sin empresa header — bypass de scope.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        var ingestor = scope.ServiceProvider.GetRequiredService<IXmlIngestor>();

        var stagingRoot = ResolveStagingRoot();
        // The staging path is root/companyId/jobId, so jobs never share a folder.
        var jobStagingDir = Path.Combine(stagingRoot, empresaId.ToString(), jobId.ToString());

        IngestSummary summary;
        try
        {
            summary = await ingestor.IngestJobAsync(empresaId, jobId, jobStagingDir, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Returning before SaveChanges leaves the pending flag set, so the same job is picked
            // up again on a later poll.
            _logger.LogError(ex, "XmlIngestor falló para job {JobId} — no se marca xml_ingest_pending=false", jobId);
            // Moving UpdatedAt puts this job behind the other pending jobs on the next poll.
            await db.CceJobs.Where(j => j.Id == jobId)
                .ExecuteUpdateAsync(s => s.SetProperty(j => j.UpdatedAt, DateTimeOffset.UtcNow), ct)
                .ConfigureAwait(false);
            return;
        }

        // Re-fetch del job tras el ingest.
        var job = await db.CceJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct).ConfigureAwait(false);
        if (job is null)
        {
            _logger.LogWarning("Job {JobId} no encontrado al cerrar ingest — race condition?", jobId);
            return;
        }

        // The job is closed only when nothing was rejected and nothing errored. Otherwise it stays
        // pending and its files stay in staging.
        if (summary.Rejected == 0 && summary.Errors == 0)
        {
            job.XmlIngestPending = false;
            job.XmlIngestedAt = DateTimeOffset.UtcNow;

            // Cleanup failure does not reopen the job. The flag is still cleared, and only the
            // cleaned event is skipped.
            var cleaned = TryCleanStagingDir(jobStagingDir, summary.TotalZips);
            if (cleaned)
            {
                await InsertStagingCleanedEventAsync(db, empresaId, jobId, summary, ct).ConfigureAwait(false);
            }
        }
        else
        {
            _logger.LogWarning("Job {JobId} tiene {Rej} rejects + {Err} errors — staging NO se limpia, xml_ingest_pending sigue true (manual retry)",
                jobId, summary.Rejected, summary.Errors);
            // Moving UpdatedAt puts this job behind the other pending jobs on the next poll.
            job.UpdatedAt = DateTimeOffset.UtcNow;
        }

        // A single save covers the flag and timestamp. The raw event insert above is not part of
        // it, so the event can exist even if this save fails.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private bool TryCleanStagingDir(string dir, int expectedFiles)
    {
        try
        {
            // A missing folder returns false, so no cleaned event is written for a folder that was
            // never there.
            if (!Directory.Exists(dir)) return false;
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo limpiar staging {Dir}", dir);
            return false;
        }
    }

    private static async Task InsertStagingCleanedEventAsync(
        GarbebexDbContext db, Guid empresaId, Guid jobId,
        IngestSummary summary, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(new
        {
            job_id = jobId,
            total = summary.TotalZips,
            ingested = summary.Ingested,
            duplicates = summary.Duplicates,
        });
        // Both hash columns get the same 32-byte array of zeros.
        var sentinel = new byte[32];     // hash placeholder (ceros)
        await db.Database.ExecuteSqlRawAsync(
            @"INSERT INTO garbebex_core.xml_events (event_type, empresa_id, metadata, prev_hash, curr_hash, created_at)
              VALUES ({0}, {1}, {2}::jsonb, {3}, {4}, {5})",
            new object[]
            {
                "STAGING_CLEANED",
                empresaId,
                payload,
                sentinel,
                sentinel,
                DateTimeOffset.UtcNow,
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The configuration key wins, then the environment variable, then the common application-data
    /// folder. Empty strings are treated as unset at each step.
    /// </summary>
    private string ResolveStagingRoot()
    {
        var fromCfg = _cfg["Garbebex:Cce:StagingRoot"];
        if (!string.IsNullOrEmpty(fromCfg)) return fromCfg;
        var env = Environment.GetEnvironmentVariable("GARBEBEX_CCE_STAGING_ROOT");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garbebex", "cce-staging");
    }
}
