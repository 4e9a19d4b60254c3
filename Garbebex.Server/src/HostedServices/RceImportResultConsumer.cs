using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Sire;
using Garbebex.Server.Middleware;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using StackExchange.Redis;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Consumer del resultado de imports RCE/RVIE publicado por el worker. Extrae
/// con RPOP de <c>garbebex:sire:results</c> y persiste en una transacción:
///
/// <list type="bullet">
///   <item>un <see cref="SireJob"/> del import (su FK obliga a crearlo primero),</item>
///   <item>las filas de dominio: <c>rvie_records</c>+<c>rvie_import_log</c> si
///   <c>libro=140000</c>; en otro caso <c>rce_records</c>+<c>rce_import_log</c>,</item>
///   <item>el reemplazo del snapshot <c>preliquidacion_casillas</c> si el
///   payload trae <c>casillas</c>,</item>
///   <item>el evento de auditoría <c>IMPORT_RCE_OK/FAIL</c> o
///   <c>IMPORT_RVIE_OK/FAIL</c>.</item>
/// </list>
///
/// Dedup: dentro de la empresa y el período, por <c>numero_comprobante</c>.
/// </summary>
public sealed class RceImportResultConsumer : BackgroundService
{
    private static readonly TimeSpan IdlePollDelay = TimeSpan.FromSeconds(1);

    private readonly IServiceProvider _services;
    private readonly ILogger<RceImportResultConsumer> _logger;

    public RceImportResultConsumer(IServiceProvider services, ILogger<RceImportResultConsumer> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Redis is optional. If it is not registered, the service logs once and exits without
        // consuming anything.
        var multiplexer = _services.GetService<IConnectionMultiplexer>();
        if (multiplexer is null)
        {
            _logger.LogInformation("Redis no disponible — RceImportResultConsumer inactivo.");
            return;
        }

        var db = multiplexer.GetDatabase();
        _logger.LogInformation("RceImportResultConsumer iniciado — consumiendo {Key}", RedisKeys.Results);

        while (!stoppingToken.IsCancellationRequested)
        {
            RedisValue raw;
            try
            {
                // RPOP removes the message at once; ProcessAsync puts it back if its transaction
                // does not commit.
                raw = await db.ListRightPopAsync(RedisKeys.Results).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RPOP de {Key} falló — reintento tras delay", RedisKeys.Results);
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            // An empty list gives no value. Waiting IdlePollDelay (1 s) before the next pop keeps
            // an idle queue from being polled in a tight loop.
            if (!raw.HasValue)
            {
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                await ProcessAsync(raw!, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Solo se re-encola si la transacción no llegó a COMMIT.
                _logger.LogError(ex, "Falló el procesamiento de un resultado de import RCE.");
                await DelayQuietly(stoppingToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Procesa un JSON recibido.</summary>
    internal async Task ProcessAsync(string json, CancellationToken ct)
    {
        // Malformed JSON throws and is logged by the loop in ExecuteAsync. Only a literal JSON
        // null reaches this branch.
        var msg = JsonSerializer.Deserialize<RceImportResultMessage>(json);
        if (msg is null)
        {
            _logger.LogWarning("Resultado de import RCE no deserializable — descartado.");
            return;
        }
        if (msg.Version != RedisKeys.ContractVersion)
        {
            _logger.LogWarning("Versión de contrato {Version} no soportada (esperaba {Expected}) — descartado.", msg.Version, RedisKeys.ContractVersion);
            return;
        }
        // Both ids must parse as Guids before any scope or transaction is opened. Otherwise the
        // message is dropped.
        if (!Guid.TryParse(msg.JobId, out var jobId) || !Guid.TryParse(msg.EmpresaId, out var empresaId))
        {
            _logger.LogWarning("job_id/empresa_id inválidos en resultado RCE — descartado.");
            return;
        }

        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        // Escritura global cross-tenant.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        // Un resultado "OK" con cero comprobantes no aborta.
        var now = DateTimeOffset.UtcNow;
        var ok = string.Equals(msg.Status, "OK", StringComparison.Ordinal);
        var isRvie = string.Equals(msg.Libro, "140000", StringComparison.Ordinal);
        var parsedOk = 0;
        try
        {
            // Every write below shares this transaction. If anything throws before CommitAsync,
            // disposing the transaction rolls it back, so no records, log, casillas or audit row are
            // kept and the message goes back on the queue for another attempt.
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Fila del import: su FK a sire_jobs obliga a crearla antes que
            // rce/rvie_import_log y antes que el snapshot de casillas.
            db.Set<SireJob>().Add(BuildSireJob(msg, jobId, empresaId, now));

            if (ok)
            {
                parsedOk = isRvie
                    ? await PersistComprobantesVentaAsync(db, msg, jobId, empresaId, now, ct).ConfigureAwait(false)
                    : await PersistComprobantesAsync(db, msg, jobId, empresaId, now, ct).ConfigureAwait(false);

                // Snapshot de casillas preliquidadas; visible solo tras COMMIT.
                if (msg.Casillas is not null)
                    await PersistCasillasAsync(db, msg, empresaId, now, ct).ConfigureAwait(false);
            }

            // This flushes the tracked SireJob, records, import log and casillas before the raw audit
            // INSERT. That INSERT bypasses the change tracker and runs inside the same transaction.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await InsertImportAuditAsync(db, msg, empresaId, parsedOk, ok, isRvie, now, ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex.GetBaseException() is not PostgresException { IsTransient: false })
        {
            // Nada quedó persistido: el mensaje vuelve a la cola para reintentarse. Un rechazo
            // permanente de Postgres (p. ej. una constraint) fallaría igual, así que no vuelve.
            var mux = _services.GetService<IConnectionMultiplexer>();
            if (mux is not null)
                await mux.GetDatabase().ListLeftPushAsync(RedisKeys.Results, json).ConfigureAwait(false);
            throw;
        }

        var gaveUp = string.Equals(msg.Status, "GIVE_UP", StringComparison.Ordinal);
        // This must match the CodEstadoProceso mapping in BuildSireJob, so the published state
        // equals the stored one.
        var estadoFinal = ok ? "03" : gaveUp ? "FAILED_GIVE_UP" : "04";

        // Solo tras COMMIT.
        await ReleaseLockAndPublishAsync(msg, empresaId, estadoFinal, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Import SIRE procesado: job={JobId} empresa={Empresa} libro={Libro} periodo={Periodo} status={Status} parsed_ok={ParsedOk} parse_errors={ParseErrors}",
            jobId, empresaId, msg.Libro, msg.Periodo, msg.Status, parsedOk, msg.ParseErrors);
    }

    private async Task ReleaseLockAndPublishAsync(RceImportResultMessage msg, Guid empresaId, string estadoFinal, CancellationToken ct)
    {
        // Without Redis the rows are already committed. Only the lock release and the state event
        // are skipped.
        if (_services.GetService<IConnectionMultiplexer>() is null)
            return;

        var importLock = _services.GetService<ISireImportLock>();
        if (importLock is not null)
            await importLock.ReleaseAsync(empresaId, msg.Periodo, msg.Libro, msg.JobId, ct).ConfigureAwait(false);

        var publisher = _services.GetService<ISireEventPublisher>();
        if (publisher is not null)
            await publisher.PublishJobStateChangedAsync(empresaId, msg.JobId, msg.Libro, msg.Periodo, null, estadoFinal, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Mapea el resultado a <see cref="SireJob"/>: un import OK es <c>03</c>,
    /// un GIVE_UP es <c>FAILED_GIVE_UP</c> y cualquier otro fallo es <c>04</c>.
    /// Sin <c>num_ticket</c> cae al propio <c>job_id</c>. Para un import RVIE el
    /// <c>cod_proceso</c> es <c>23</c> en vez de <c>70/2</c>.
    /// </summary>
    private static SireJob BuildSireJob(RceImportResultMessage msg, Guid jobId, Guid empresaId, DateTimeOffset now)
    {
        var ok = string.Equals(msg.Status, "OK", StringComparison.Ordinal);
        var gaveUp = string.Equals(msg.Status, "GIVE_UP", StringComparison.Ordinal);
        // With a null or empty ticket, the job id string stands in so NumTicket is never empty.
        var numTicket = string.IsNullOrEmpty(msg.NumTicket) ? jobId.ToString() : msg.NumTicket;
        var isRvie = string.Equals(msg.Libro, "140000", StringComparison.Ordinal);
        // A RVIE import always uses 23. Otherwise UsedFallback selects 2 and the normal path 70.
        var codProceso = isRvie ? "23" : (msg.UsedFallback ? "2" : "70");
        return new SireJob
        {
            Id = jobId,
            EmpresaId = empresaId,
            NumTicket = numTicket,
            CodLibro = string.IsNullOrEmpty(msg.Libro) ? "080000" : msg.Libro,
            PerTributario = msg.Periodo,
            CodProceso = codProceso,
            CodEstadoProceso = ok ? "03" : gaveUp ? "FAILED_GIVE_UP" : "04",
            FailCount = ok ? 0 : (gaveUp ? 10 : 1),
            LastFailReason = ok ? null : Truncate(msg.FailReason, 500),
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// Agrega los comprobantes RCE del período que aún no existen y su
    /// <c>rce_import_log</c>. Devuelve la cantidad de filas nuevas.
    /// </summary>
    private static async Task<int> PersistComprobantesAsync(GarbebexDbContext db, RceImportResultMessage msg, Guid jobId, Guid empresaId, DateTimeOffset now, CancellationToken ct)
    {
        // Dedup por numero_comprobante completo.
        var existing = await db.RceRecords
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == msg.Periodo)
            .Select(r => r.NumeroComprobante)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // The set starts with numbers already stored for this company and period. It also catches
        // repeats inside the same batch, where the first occurrence wins.
        var seen = new HashSet<string>(existing, StringComparer.Ordinal);

        var importId = Guid.NewGuid();
        var entities = new List<RceRecord>(msg.Comprobantes.Count);
        foreach (var c in msg.Comprobantes)
        {
            // HashSet.Add returns false for a number already seen. For example, with stored {A}
            // and incoming A, B, B, only one B row is added.
            if (seen.Add(c.NumeroComprobante))
                entities.Add(RceRecordMapper.ToEntity(c, empresaId, importId, now));
        }

        // ParsedOk counts new rows only, not lines received. RawSha256 still hashes every incoming
        // line, duplicates included.
        db.Set<RceImportLog>().Add(new RceImportLog
        {
            Id = importId,
            EmpresaId = empresaId,
            SireJobId = jobId,
            PerTributario = msg.Periodo,
            TotalLines = msg.TotalLines,
            ParsedOk = entities.Count,
            ParseErrors = msg.ParseErrors,
            RawSha256 = ComputeRawSha256(msg.Comprobantes),
            ImportedAt = now,
        });

        db.Set<RceRecord>().AddRange(entities);
        return entities.Count;
    }

    /// <summary>
    /// Mismo contrato que <see cref="PersistComprobantesAsync"/> pero contra las
    /// tablas RVIE.
    /// </summary>
    private static async Task<int> PersistComprobantesVentaAsync(GarbebexDbContext db, RceImportResultMessage msg, Guid jobId, Guid empresaId, DateTimeOffset now, CancellationToken ct)
    {
        var existing = await db.RvieRecords
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == msg.Periodo)
            .Select(r => r.NumeroComprobante)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Same dedup rule as the RCE path: ordinal comparison, scoped to company and period, first
        // occurrence wins.
        var seen = new HashSet<string>(existing, StringComparer.Ordinal);

        var importId = Guid.NewGuid();
        var entities = new List<RvieRecord>(msg.ComprobantesVenta.Count);
        foreach (var c in msg.ComprobantesVenta)
        {
            if (seen.Add(c.NumeroComprobante))
                entities.Add(RvieRecordMapper.ToEntity(c, empresaId, importId, now));
        }

        // As with RCE, ParsedOk is the number of new rows, and the hash covers all received sale
        // lines in order.
        db.Set<RvieImportLog>().Add(new RvieImportLog
        {
            Id = importId,
            EmpresaId = empresaId,
            SireJobId = jobId,
            PerTributario = msg.Periodo,
            TotalLines = msg.TotalLines,
            ParsedOk = entities.Count,
            ParseErrors = msg.ParseErrors,
            RawSha256 = ComputeRawSha256(msg.ComprobantesVenta.Select(c => c.RawLine)),
            ImportedAt = now,
        });

        db.Set<RvieRecord>().AddRange(entities);
        return entities.Count;
    }

    /// <summary>
    /// Reemplaza el snapshot de casillas de la empresa/período con las casillas
    /// recibidas.
    /// </summary>
    private static async Task PersistCasillasAsync(GarbebexDbContext db, RceImportResultMessage msg, Guid empresaId, DateTimeOffset now, CancellationToken ct)
    {
        var entities = PreliquidacionCasillaMapper.ToEntities(msg.Casillas, empresaId, msg.Periodo, now);
        // When the mapper yields no rows, the existing snapshot is left untouched instead of being
        // cleared.
        if (entities.Count == 0)
            return;
        // The period is taken from the mapped rows, so the delete targets the same period value
        // that is about to be inserted.
        var periodo = entities[0].Periodo;

        // Purga dentro de la transacción: el período se reemplaza por completo.
        await db.PreliquidacionCasillas
            .Where(c => c.EmpresaId == empresaId && c.Periodo == periodo)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);

        // ExecuteDeleteAsync has already run against the database. These adds are written later by
        // SaveChangesAsync, so delete always comes before insert within the transaction.
        db.PreliquidacionCasillas.AddRange(entities);
    }

    /// <summary>
    /// Inserta el evento de auditoría en <c>garbebex_core.sol_events</c> con hashes
    /// en ceros y el usuario de sistema.
    /// </summary>
    private static async Task InsertImportAuditAsync(GarbebexDbContext db, RceImportResultMessage msg, Guid empresaId, int parsedOk, bool ok, bool isRvie, DateTimeOffset now, CancellationToken ct)
    {
        // There are four event types: the book (RVIE or RCE) crossed with the outcome (OK or
        // FAIL).
        var eventType = isRvie
            ? (ok ? "IMPORT_RVIE_OK" : "IMPORT_RVIE_FAIL")
            : (ok ? "IMPORT_RCE_OK" : "IMPORT_RCE_FAIL");
        // Success and failure payloads have different shapes. fail_reason is cut to 300 characters
        // here, against 500 on the job row.
        object payloadObj = ok
            ? new { periodo = msg.Periodo, num_ticket = msg.NumTicket, parsed_ok = parsedOk, parse_errors = msg.ParseErrors, total_lines = msg.TotalLines, used_fallback = msg.UsedFallback }
            : new { periodo = msg.Periodo, num_ticket = msg.NumTicket, status = msg.Status, fail_reason = Truncate(msg.FailReason, 300) };
        var payload = JsonSerializer.Serialize(payloadObj);
        // The 64 characters match the length of a hex SHA-256, so both hash columns get a value of
        // the expected width.
        var zeroHash = new string('0', 64);

        await db.Database.ExecuteSqlRawAsync(
            "INSERT INTO garbebex_core.sol_events (event_type, empresa_id, user_id, payload, created_at, prev_hash, hash) " +
            "VALUES ({0}, {1}, {2}, {3}::jsonb, {4}, {5}, {6})",
            [eventType, empresaId, EmpresaScopeMiddleware.SystemUserId, payload, now, zeroHash, zeroHash],
            ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// SHA256 del join por "\n" de las líneas crudas en orden.
    /// </summary>
    private static byte[] ComputeRawSha256(List<ComprobanteEstandarDto> comprobantes)
        => ComputeRawSha256(comprobantes.Select(c => c.RawLine));

    private static byte[] ComputeRawSha256(IEnumerable<string> rawLines)
    {
        // Lines are joined with no trailing newline. For example, "a" and "b" hash as "a\nb" in
        // UTF-8, so the hash depends on both order and content.
        var canonical = string.Join('\n', rawLines);
        return SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>
    /// Null passes through unchanged. The length counts UTF-16 chars, so a 600-char reason keeps
    /// its first 500 for the job row.
    /// </summary>
    private static string? Truncate(string? s, int max)
        => s is not null && s.Length > max ? s[..max] : s;

    /// <summary>
    /// Cancellation is swallowed here so that the while condition in ExecuteAsync is what ends the
    /// loop.
    /// </summary>
    private static async Task DelayQuietly(CancellationToken ct)
    {
        try
        {
            await Task.Delay(IdlePollDelay, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
