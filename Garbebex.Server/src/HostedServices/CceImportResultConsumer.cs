/*
 * Runs a background loop that pops JSON import results off a Redis list one at a time and turns
 * each into database state for a company and period. ExecuteAsync owns polling, back-off and error
 * containment. ProcessAsync validates a message, updates the source breaker, upserts the cce_jobs
 * row, may add an import log and writes an audit row, all inside one transaction. Progress is
 * published only after that transaction commits. A message is popped before it is processed, so
 * any exception while processing drops that message after logging it.
 */
using System.Text.Json;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Domain.DataSource;
using Garbebex.Domain.Entities;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using StackExchange.Redis;

namespace Garbebex.Server.HostedServices;
/// <summary>
/// Ingests CCE import results from the Python collector: RPOPs <see cref="CceImportResultMessage"/>
/// JSON off Redis <c>garbebex:cce:results</c>, upserts the <c>garbebex_core.cce_jobs</c> row for the
/// empresa+period, on COMPLETED records an import log, writes an audit event and publishes progress.
/// </summary>
public sealed class CceImportResultConsumer : BackgroundService
{
    /// <summary>
    /// Wait used both when the list is empty and when Redis throws, so idle polling and retries
    /// each run at most about once a second.
    /// </summary>
    private static readonly TimeSpan IdlePollDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Root provider; ProcessAsync opens a fresh async scope per message, so each message gets its
    /// own DbContext and transaction.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<CceImportResultConsumer> _logger;

    public CceImportResultConsumer(IServiceProvider services, ILogger<CceImportResultConsumer> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // GetService rather than GetRequiredService: with no multiplexer registered the consumer
        // logs once and ends, and the host keeps running.
        var mux = _services.GetService<IConnectionMultiplexer>();
        if (mux is null)
        {
            _logger.LogInformation("Redis no disponible — CceImportResultConsumer inactivo.");
            return;
        }

        var db = mux.GetDatabase();
        _logger.LogInformation("CceImportResultConsumer iniciado — consumiendo {Key}", CceRedisKeys.Results);

        // One message per iteration; after a successful pop there is no delay, so a backlog drains
        // as fast as ProcessAsync allows.
        while (!stoppingToken.IsCancellationRequested)
        {
            RedisValue raw;
            try
            {
                raw = await db.ListRightPopAsync(CceRedisKeys.Results).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Redis briefly down — back off and retry instead of spinning.
                _logger.LogError(ex, "RPOP de {Key} falló — reintento tras delay", CceRedisKeys.Results);
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            // No value from the pop means the list is currently empty.
            if (!raw.HasValue)
            {
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                // Cancellation during processing also lands in the catch below and is logged; the
                // loop condition then ends the service.
                await ProcessAsync(raw!, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The message is already popped from Redis — log it; it cannot be re-queued blindly.
                _logger.LogError(ex,
                    "Falló el procesamiento de un resultado de import CCE.");
            }
        }
    }

    /// <summary>Deserializes, validates and persists one import-result payload.</summary>
    internal async Task ProcessAsync(string json, CancellationToken ct)
    {
        // Malformed JSON throws here rather than returning null; that exception reaches the loop's
        // catch, so the message is still dropped, only with an error log instead of this warning.
        var msg = JsonSerializer.Deserialize<CceImportResultMessage>(json);
        if (msg is null)
        {
            _logger.LogWarning("Resultado de import CCE no deserializable — descartado.");
            return;
        }

        // Messages on any other contract version are discarded, not retried.
        if (msg.Version != CceRedisKeys.ContractVersion)
        {
            _logger.LogWarning(
                "Versión de contrato CCE {V} no soportada (esperaba {E}) — descartado.",
                msg.Version, CceRedisKeys.ContractVersion);
            return;
        }

        // The job id becomes the row Id when a row is created and is always the CceJobId of the
        // import log.
        if (!Guid.TryParse(msg.JobId, out var jobId) || !Guid.TryParse(msg.EmpresaId, out var empresaId))
        {
            _logger.LogWarning("job_id/empresa_id inválidos en resultado CCE — descartado.");
            return;
        }

        await using var scope = _services.CreateAsyncScope();
        var dbCtx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        // No tenant context here — run under the system scope before the first query.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(dbCtx, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;

        // Groups the tracked save and the raw-SQL audit insert: if either throws, CommitAsync is
        // never reached and disposing tx discards both.
        await using var tx = await dbCtx.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Ordinal matching is case-sensitive, so "completed" counts as neither ok nor giveUp.
        var ok = string.Equals(msg.Status, "COMPLETED", StringComparison.Ordinal);
        var giveUp = string.Equals(msg.Status, "FAILED_GIVE_UP", StringComparison.Ordinal);

        // Breaker updates run before any database work and outside the transaction, so they stand
        // even if the save later fails; statuses such as CANCELLED or FAILED_DATA_UPDATE_REQUIRED
        // leave the breaker untouched.
        var breakers = scope.ServiceProvider.GetRequiredService<SourceBreakerRegistry>();
        if (ok)
        {
            breakers.RecordSuccess(Fuente.SunatCce);
        }
        else if (EsFalloDisponibilidad(msg.Status))
        {
            // Availability failure of the CCE source — counts against the breaker.
            breakers.RecordFailure(Fuente.SunatCce);
        }

        // A date that does not parse throws, and the loop's catch then drops the message.
        var periodoInicio = DateOnly.Parse(msg.PeriodoInicio);
        var periodoFin = DateOnly.Parse(msg.PeriodoFin);

        // cce_jobs is keyed (empresa_id, periodo_inicio, periodo_fin) — fetch by period, not job_id.
        var jobRow = await dbCtx.CceJobs
            .FirstOrDefaultAsync(j =>
                j.EmpresaId == empresaId &&
                j.PeriodoInicio == periodoInicio &&
                j.PeriodoFin == periodoFin, ct)
            .ConfigureAwait(false);

        // The first result for an empresa and period inserts a row; later results update that same
        // row whatever job id they carry.
        if (jobRow is null)
        {
            jobRow = BuildCceJob(msg, jobId, empresaId, now);
            dbCtx.CceJobs.Add(jobRow);
        }
        else
        {
            // The latest status and fail reason overwrite earlier ones, so a null FailReason
            // clears LastError.
            jobRow.Estado = msg.Status;
            jobRow.LastError = msg.FailReason;
            jobRow.UpdatedAt = now;

            // FAILED_GIVE_UP pins the counter at 10; other retryable failures add one up to that
            // ceiling, e.g. 3 becomes 4 and 10 stays 10. COMPLETED and the no-retry statuses leave
            // it unchanged, so a success does not reset it.
            if (giveUp)
            {
                jobRow.FailCount = 10;
            }
            else if (!ok && !IsTerminalNoRetry(msg.Status))
            {
                jobRow.FailCount = Math.Min(jobRow.FailCount + 1, 10);
            }

            // The ticket id is set only once; later messages never replace it.
            if (jobRow.CceTicketId is null)
            {
                jobRow.CceTicketId = msg.TicketId;
            }
        }

        // A COMPLETED result without a staging path still updates the job row and writes the
        // audit, but adds no import log.
        if (ok && !string.IsNullOrEmpty(msg.ZipStagingPath))
        {
            // Import completado: se registra el log de import vía DbContext.
            dbCtx.CceImportLogs.Add(new CceImportLog
            {
                Id = Guid.NewGuid(),
                EmpresaId = empresaId,
                CceJobId = jobId,
                TotalZipsDescargados = 1,
                TotalXmlsValidos = 0,
                TotalXmlsRechazados = 0,
                ImportedAt = now,
                ImportedBy = null,
            });
        }

        // Must run before the raw SQL, because ExecuteSqlRawAsync does not flush tracked changes;
        // both writes then share the open transaction.
        await dbCtx.SaveChangesAsync(ct).ConfigureAwait(false);

        await InsertImportAuditAsync(dbCtx, msg, empresaId, ok, giveUp, now, ct).ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);

        // The publisher is optional. Publishing happens after commit, so if it fails the rows
        // remain committed and only the loop's error log records it.
        var publisher = scope.ServiceProvider.GetService<ICceJobEventPublisher>();
        if (publisher is not null)
        {
            // The anonymous type's member names become the snake_case JSON keys that subscribers
            // receive.
            var payload = JsonSerializer.Serialize(new
            {
                ticket_id = msg.TicketId,
                zip_size_bytes = msg.ZipSizeBytes,
                error = msg.FailReason,
            });
            await publisher.PublishProgressAsync(jobId, msg.Status, payload, ct).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Import CCE procesado: job={JobId} empresa={Empresa} rango={Inicio}..{Fin} status={Status} zip_size={Size}",
            jobId, empresaId, msg.PeriodoInicio, msg.PeriodoFin, msg.Status, msg.ZipSizeBytes);
    }

    /// <summary>
    /// Statuses that never change FailCount, in either the insert or the update path.
    /// </summary>
    private static bool IsTerminalNoRetry(string status) =>
        status == "FAILED_DATA_UPDATE_REQUIRED"
        || status == "FAILED_CAPTCHA"
        || status == "CANCELLED";

    /// <summary>
    /// True for CCE failures that count against the source breaker: every status starting with
    /// <c>FAILED</c> except <c>FAILED_DATA_UPDATE_REQUIRED</c>.
    /// </summary>
    internal static bool EsFalloDisponibilidad(string? status) =>
        status is not null
        && status.StartsWith("FAILED", StringComparison.Ordinal)
        && !string.Equals(status, "FAILED_DATA_UPDATE_REQUIRED", StringComparison.Ordinal);

    /// <summary>
    /// Builds a new row. FailCount is 0 for COMPLETED and no-retry statuses, 10 for FAILED_GIVE_UP
    /// and 1 for anything else. Dates must be exactly yyyy-MM-dd, LastError is cut to 500
    /// characters, and EstimatedRows is stored as ComprobantesDescargados.
    /// </summary>
    private static CceJob BuildCceJob(
        CceImportResultMessage msg,
        Guid jobId,
        Guid empresaId,
        DateTimeOffset now)
    {
        var completed = string.Equals(msg.Status, "COMPLETED", StringComparison.Ordinal);
        var giveUp = string.Equals(msg.Status, "FAILED_GIVE_UP", StringComparison.Ordinal);

        var failCount = 0;
        if (!completed && !IsTerminalNoRetry(msg.Status))
        {
            failCount = giveUp ? 10 : 1;
        }

        return new CceJob
        {
            Id = jobId,
            EmpresaId = empresaId,
            PeriodoInicio = DateOnly.ParseExact(msg.PeriodoInicio, "yyyy-MM-dd"),
            PeriodoFin = DateOnly.ParseExact(msg.PeriodoFin, "yyyy-MM-dd"),
            Estado = msg.Status,
            FailCount = failCount,
            LastError = Truncate(msg.FailReason, 500),
            CceTicketId = msg.TicketId,
            ComprobantesDescargados = msg.EstimatedRows,
            CreatedAt = now,
            UpdatedAt = now,
            CreatedBy = null,
        };
    }

    /// <summary>
    /// Writes one sol_events row through raw SQL on the same connection and transaction as the
    /// DbContext save.
    /// </summary>
    private static async Task InsertImportAuditAsync(
        GarbebexDbContext db,
        CceImportResultMessage msg,
        Guid empresaId,
        bool ok,
        bool giveUp,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Anything that is neither COMPLETED nor FAILED_GIVE_UP, including CANCELLED, is recorded
        // as IMPORT_CCE_FAIL.
        var eventType = ok ? "IMPORT_CCE_OK" : giveUp ? "IMPORT_CCE_GIVE_UP" : "IMPORT_CCE_FAIL";
        // The cast to object lets the two anonymous shapes share one conditional. Success records
        // zip metadata; failure records the status as fail_class and a reason cut to 300
        // characters.
        var audit = ok
            ? (object)new
            {
                job_id = msg.JobId,
                periodo_inicio = msg.PeriodoInicio,
                periodo_fin = msg.PeriodoFin,
                zip_size_bytes = msg.ZipSizeBytes,
                zip_sha256 = msg.ZipSha256,
                estimated_rows = msg.EstimatedRows,
            }
            : new
            {
                job_id = msg.JobId,
                periodo_inicio = msg.PeriodoInicio,
                periodo_fin = msg.PeriodoFin,
                fail_class = msg.Status,
                fail_reason = Truncate(msg.FailReason, 300),
            };

        var auditJson = JsonSerializer.Serialize(audit);
        var genesisHash = new string('0', 64);

        // The {n} placeholders are sent as database parameters, not spliced into the text, and the
        // payload is cast to jsonb in SQL.
        await db.Database.ExecuteSqlRawAsync(
            """
            INSERT INTO garbebex_core.sol_events (event_type, empresa_id, user_id, payload, created_at, prev_hash, hash)
            VALUES ({0}, {1}, {2}, {3}::jsonb, {4}, {5}, {6})
            """,
            [eventType, empresaId, EmpresaScopeMiddleware.SystemUserId, auditJson, now, genesisHash, genesisHash],
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the first max characters: a 520-character reason with max 500 keeps 500. Null and
    /// shorter strings come back unchanged.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is not null && s.Length > max ? s[..max] : s;

    /// <summary>
    /// Swallows the cancellation from the delay so that the loop condition, not an exception, ends
    /// ExecuteAsync.
    /// </summary>
    private static async Task DelayQuietly(CancellationToken ct)
    {
        try
        {
            await Task.Delay(IdlePollDelay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
    }
}
