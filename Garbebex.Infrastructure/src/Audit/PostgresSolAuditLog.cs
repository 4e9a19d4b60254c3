using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Auth.Models.Audit;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Garbebex.Infrastructure.Audit;

/// <summary>
/// Sprint 1.1: SOL audit trail sobre Postgres con hash-chain V3 (paridad con
/// <see cref="SqliteSolAuditLog"/>).
///
/// Particularidades Postgres:
///
/// 1. **Concurrencia con Serializable + retry loop**. Cada Append corre
///    en una transacción Serializable: tail lookup + INSERT garantizan snapshot consistente
///    bajo carga paralela. Si algún writer compite y Postgres rechaza por SSI
///    (<c>SqlState 40001 serialization_failure</c>), reintentamos con backoff exponencial
///    + jitter hasta <see cref="MaxAppendRetries"/>. El ID se pre-asigna dentro de la
///    transacción (<c>SELECT nextval(seq)</c>).
///
/// 2. **InMemory provider compat**. Cuando el context apunta a EF InMemory (unit tests),
///    caemos a la implementación con LINQ estándar igual que el Sqlite path.
///
/// 3. **Reset**: solo corre cuando todas las filas de la cadena son placeholders marcados
///    con <c>PrevHash = 0000...0</c>. Si ya existen filas válidas (cualquier append real con
///    hash genuino), el reset no toca nada. El DELETE corre con
///    <c>SET LOCAL session_replication_role = replica</c> dentro de la transacción.
///
/// 4. **Timestamps**: <c>CreatedAt</c> se trunca a microsegundos antes del insert. El builder
///    pasa el <c>DateTimeOffset</c> a Npgsql como <c>timestamptz</c>, que almacena micros.
///    Si tuviéramos ticks > micros, al re-leer el entity los ticks perdidos cambiarían el
///    canonical JSON y el hash del verify invalidaría.
/// </summary>
public sealed class PostgresSolAuditLog : ISolAuditLog, IHashChainAuditLog<SolEvent>, ISolAuditChainAdmin
{
    /// <summary>Placeholder del primer hash en la cadena — sentinel "no hay anterior".</summary>
    private const string GenesisPrevHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Número máximo de intentos en <see cref="AppendAsync"/> ante fallos de serialización
    /// concurrente (<see cref="PostgresException.SqlState"/> 40001). Backoff: 20 ms base
    /// duplicando por intento con cap a 500 ms, más jitter [0, 25) ms. Si se agotan los
    /// intentos, el caller recibe excepción y puede reintentar él mismo o diferir el evento.
    /// </summary>
    private const int MaxAppendRetries = 12;

    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;
    private readonly ILogger<PostgresSolAuditLog> _logger;

    public PostgresSolAuditLog(
        GarbebexDbContext db,
        TimeProvider time,
        ILogger<PostgresSolAuditLog> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<SolEvent> AppendAsync(SolEvent ev, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ev);

        if (!SolEventType.All.Contains(ev.EventType))
        {
            throw new ArgumentException(
                $"event_type '{ev.EventType}' no está en la whitelist", nameof(ev));
        }

        // A null or blank payload becomes "{}" before hashing and insert, because the insert casts
        // the payload to jsonb. The hash and the stored row must see the same text.
        var payloadJson = string.IsNullOrWhiteSpace(ev.PayloadJson) ? "{}" : ev.PayloadJson;
        // The timestamp is taken once, outside the retry loop, so every attempt hashes and inserts
        // the same CreatedAt. Only the tail hash and the id are re-read per attempt.
        var now = TruncateToMicroseconds(_time.GetUtcNow());

        // Retry loop con backoff exponencial + jitter ante serialization_failure (40001),
        // ya sea que llegue directo como PostgresException o envuelto en una
        // DbUpdateException cuya InnerException lleva ese SqlState.
        Exception? lastEx = null;
        for (var attempt = 1; attempt <= MaxAppendRetries; attempt++)
        {
            try
            {
                return await AppendOnceAsync(ev, payloadJson, now, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DbUpdateException ex) when (IsSerializationFailure(ex))
            {
                lastEx = ex;
                _logger.LogWarning(
                    "sol_audit_serialization_conflict attempt={Attempt}/{Max} event_type={EventType}",
                    attempt, MaxAppendRetries, ev.EventType);
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (PostgresException pex) when (pex.SqlState == "40001")
            {
                lastEx = pex;
                _logger.LogWarning(
                    "sol_audit_pg_serialization_conflict attempt={Attempt}/{Max}",
                    attempt, MaxAppendRetries);
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only after every attempt hit a serialization failure. The last such exception is
        // kept as the inner exception.
        throw new InvalidOperationException(
            $"sol_audit_append_failed tras {MaxAppendRetries} retries de serialización",
            lastEx);
    }

    private static async Task DelayBeforeRetryAsync(int attempt, CancellationToken cancellationToken)
    {
        // After the last attempt there is no further try, so sleeping would only delay the
        // exception thrown by the caller.
        if (attempt >= MaxAppendRetries)
        {
            return;
        }

        // Backoff doubles from 20 ms and is capped at 500 ms: attempt 1 waits 20, 2 waits 40, 3
        // waits 80, 4 waits 160, 5 waits 320, and attempt 6 onward waits 500. The inner
        // Min(attempt - 1, 8) keeps the shift small, so a large attempt never overflows the int
        // before the outer cap applies.
        var backoffMs = Math.Min(20 * (1 << Math.Min(attempt - 1, 8)), 500);
        var jitterMs = Random.Shared.Next(0, 25);
        await Task.Delay(TimeSpan.FromMilliseconds(backoffMs + jitterMs), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<SolEvent> AppendOnceAsync(
        SolEvent ev,
        string payloadJson,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // InMemory provider path — para los unit tests que construyen el log sin
        // hit a Postgres real. Misma semántica de hash-chain pero sin transacción.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true)
        {
            return await AppendInMemoryAsync(ev, payloadJson, now, cancellationToken).ConfigureAwait(false);
        }

        // Serializable isolation makes two concurrent appends that read the same tail conflict
        // with 40001 instead of both committing with the same prev_hash. The retry loop in
        // AppendAsync depends on that failure surfacing.
        await using var tx = await _db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);

        var conn = _db.Database.GetDbConnection();

        // 1. Leer prev_hash del último evento (tail). Sin filas → genesis placeholder.
        string prevHash;
        await using (var lookupCmd = conn.CreateCommand())
        {
            // Asociamos el command al mismo DbTransaction que abrió EF.
            lookupCmd.Transaction = _db.Database.CurrentTransaction!.GetDbTransaction();
            lookupCmd.CommandText = "SELECT garbebex_core.sol_chain_tail_hash()";
            var scalar = await lookupCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // A null result, meaning an empty chain, falls back to the genesis sentinel.
            // VerifyChainAsync starts from that same sentinel.
            prevHash = scalar as string ?? GenesisPrevHash;
        }

        // 2. Reservar id del próximo evento con nextval sobre la sequence de la columna id,
        // para que el hash se compute sobre el id final (invariante de canonicalización).
        long nextId;
        await using (var idCmd = conn.CreateCommand())
        {
            idCmd.Transaction = _db.Database.CurrentTransaction!.GetDbTransaction();
            idCmd.CommandText = "SELECT nextval(pg_get_serial_sequence('garbebex_core.sol_events', 'id'))";
            // The id is reserved before hashing because "id" is one of the canonical fields. If
            // the database assigned it after the insert, the stored hash would cover a different
            // id. A rolled-back or retried attempt consumes a sequence value, so ids can have
            // gaps.
            nextId = (long)(await idCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        }

        // 3. Construir entity y canonicalizar.
        var preComputed = new SolEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            EmpresaId = ev.EmpresaId,
            UserId = ev.UserId,
            Operation = ev.Operation,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash,
        };
        var canonical = Canonicalize(preComputed);
        // The chain link is SHA-256 over the previous hash concatenated with the canonical JSON.
        // Changing either operand, or their order, breaks verification of every existing row.
        var hash = ComputeSha256Hex(prevHash + canonical);

        // 4. INSERT con SQL raw parametrizado para que id, prev_hash y hash queden
        // exactamente como los computamos.
        await using (var insertCmd = (NpgsqlCommand)conn.CreateCommand())
        {
            insertCmd.Transaction = (NpgsqlTransaction)_db.Database.CurrentTransaction!.GetDbTransaction();
            insertCmd.CommandText = """
                INSERT INTO garbebex_core.sol_events
                    (id, event_type, empresa_id, user_id, operation, payload, created_at, prev_hash, hash)
                VALUES
                    (@id, @event_type, @empresa_id, @user_id, @operation, @payload::jsonb, @created_at, @prev_hash, @hash)
                """;
            insertCmd.Parameters.Add(new NpgsqlParameter("@id", nextId));
            insertCmd.Parameters.Add(new NpgsqlParameter("@event_type", ev.EventType));
            insertCmd.Parameters.Add(new NpgsqlParameter("@empresa_id",
                (object?)ev.EmpresaId ?? DBNull.Value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Uuid });
            insertCmd.Parameters.Add(new NpgsqlParameter("@user_id",
                (object?)ev.UserId ?? DBNull.Value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Uuid });
            insertCmd.Parameters.Add(new NpgsqlParameter("@operation",
                (object?)ev.Operation ?? DBNull.Value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Text });
            insertCmd.Parameters.Add(new NpgsqlParameter("@payload", payloadJson));
            insertCmd.Parameters.Add(new NpgsqlParameter("@created_at", now));
            insertCmd.Parameters.Add(new NpgsqlParameter("@prev_hash", prevHash));
            insertCmd.Parameters.Add(new NpgsqlParameter("@hash", hash));
            await insertCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Como el INSERT usa el id reservado con nextval, sabemos el id final; lo devolvemos
        // directo junto con el hash calculado.
        return preComputed with { Hash = hash };
    }

    private async Task<SolEvent> AppendInMemoryAsync(
        SolEvent ev, string payloadJson, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var tail = await _db.SolEvents
            .OrderByDescending(e => e.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        var prevHash = tail?.Hash ?? GenesisPrevHash;
        // Ids here are tail + 1 with no transaction. Concurrent callers can compute the same id
        // and prev_hash, so this path only keeps the chain for sequential use.
        var nextId = (tail?.Id ?? 0) + 1;

        var preComputed = new SolEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            EmpresaId = ev.EmpresaId,
            UserId = ev.UserId,
            Operation = ev.Operation,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash,
        };
        var canonical = Canonicalize(preComputed);
        var hash = ComputeSha256Hex(prevHash + canonical);
        var final = preComputed with { Hash = hash };
        _db.SolEvents.Add(final);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return final;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<SolEvent>> GetPagedAsync(
        int limit, DateTimeOffset? before, string? eventTypeFilter, CancellationToken cancellationToken)
    {
        IQueryable<SolEvent> q = _db.SolEvents.AsNoTracking();
        if (before.HasValue) q = q.Where(e => e.CreatedAt < before.Value);
        if (!string.IsNullOrWhiteSpace(eventTypeFilter)) q = q.Where(e => e.EventType == eventTypeFilter);

        var rows = await q
            .OrderByDescending(e => e.CreatedAt)
            .Take(limit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<SolEvent>> GetByEmpresaAsync(
        Guid empresaId, int limit, DateTimeOffset? before, CancellationToken ct)
    {
        IQueryable<SolEvent> q = _db.SolEvents.AsNoTracking().Where(e => e.EmpresaId == empresaId);
        if (before.HasValue) q = q.Where(e => e.CreatedAt < before.Value);
        var rows = await q
            .OrderByDescending(e => e.CreatedAt)
            .Take(limit)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows;
    }

    /// <inheritdoc/>
    public async Task<HashChainVerification> VerifyChainAsync(long? maxEvents, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();

        IQueryable<SolEvent> q = _db.SolEvents.AsNoTracking().OrderBy(e => e.Id);
        var rows = maxEvents is null
            ? await q.ToListAsync(cancellationToken).ConfigureAwait(false)
            : await q.Take((int)maxEvents.Value).ToListAsync(cancellationToken).ConfigureAwait(false);

        var expectedPrev = GenesisPrevHash;
        long verified = 0;
        foreach (var ev in rows)
        {
            verified++;
            var canonical = Canonicalize(ev);
            var expectedHash = ComputeSha256Hex(expectedPrev + canonical);
            // The check fails on either a prev_hash that does not link to the prior row or a hash
            // that does not match the row's own content. TotalChecked then counts the broken row
            // too.
            if (ev.PrevHash != expectedPrev || ev.Hash != expectedHash)
            {
                sw.Stop();
                return new HashChainVerification(
                    Valid: false,
                    TotalChecked: verified,
                    BrokenAt: ev.Id,
                    ExpectedHash: expectedHash,
                    ActualHash: ev.Hash,
                    ElapsedMs: sw.ElapsedMilliseconds);
            }
            // Each row's stored hash becomes the expected prev of the next row in id order. A
            // chain is therefore checked from the first row onward, and a limited maxEvents check
            // only covers the oldest rows.
            expectedPrev = ev.Hash;
        }

        sw.Stop();
        return new HashChainVerification(
            Valid: true,
            TotalChecked: verified,
            BrokenAt: null,
            ExpectedHash: null,
            ActualHash: null,
            ElapsedMs: sw.ElapsedMilliseconds);
    }

    /// <inheritdoc/>
    public async Task<SolAuditStats> GetStatsAsync(CancellationToken ct)
    {
        var total = await _db.SolEvents.LongCountAsync(ct).ConfigureAwait(false);

        // Counts cover events with CreatedAt in the last 24 hours by the injected clock, while the
        // total covers all rows.
        var since = _time.GetUtcNow().AddHours(-24);
        var byType = await _db.SolEvents
            .AsNoTracking()
            .Where(e => e.CreatedAt >= since)
            .GroupBy(e => e.EventType)
            .Select(g => new { EventType = g.Key, Count = g.Count() })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var dict = byType.ToDictionary(t => t.EventType, t => t.Count, StringComparer.Ordinal);
        return new SolAuditStats(total, dict);
    }

    /// <inheritdoc/>
    public async Task<SolChainResetResult> ResetChainAsync(CancellationToken cancellationToken)
    {
        // Una sola transacción serializable para toda la secuencia:
        //  1. Verificar cuánto lleva la cadena → si hay filas con prev_hash real, abortar
        //     (no permitimos reset destructivo cuando ya hay chain real).
        //  2. session_replication_role = replica + delete (todo atómico).
        await using var tx = await _db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);

        var conn = _db.Database.GetDbConnection();
        var dbTx = _db.Database.CurrentTransaction!.GetDbTransaction();

        // 1. Conteo total — cuántos eventos TENEMOS antes del reset.
        long rowsBefore;
        await using (var countCmd = conn.CreateCommand())
        {
            countCmd.Transaction = dbTx;
            countCmd.CommandText = "SELECT count(*) FROM garbebex_core.sol_events";
            rowsBefore = (long)(await countCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        }

        // 2. Conteo de filas con prev_hash placeholder. Para abortar `chain_already_valid`
        //    necesitamos diferenciar "todas son placeholders" de "hay alguna real". Si
        //    rowsBefore > 0 pero placeholderRows < rowsBefore → ya hay chain real.
        long placeholderRows;
        await using (var countCmd = conn.CreateCommand())
        {
            countCmd.Transaction = dbTx;
            countCmd.CommandText = "SELECT count(*) FROM garbebex_core.sol_events WHERE prev_hash = @ph";
            countCmd.Parameters.Add(new NpgsqlParameter("@ph", GenesisPrevHash));
            placeholderRows = (long)(await countCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        }

        // A lone genesis-linked row whose hash verifies is a genuine first event, not a placeholder.
        if (rowsBefore == 1 && placeholderRows == 1)
        {
            var first = await _db.SolEvents.AsNoTracking().SingleAsync(cancellationToken).ConfigureAwait(false);
            if (first.Hash == ComputeSha256Hex(GenesisPrevHash + Canonicalize(first))) placeholderRows = 0;
        }

        // Reset proceeds only when every row is a placeholder with the genesis prev_hash. A single
        // row that links to a real hash, or a lone genuine first event, rejects the whole reset
        // and rolls back.
        if (rowsBefore > 0 && placeholderRows != rowsBefore)
        {
            // Hay al menos un evento con hash real → la chain es válida.
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "sol_chain_reset_rejected rows={Rows} placeholder={Placeholder} — chain ya válida",
                rowsBefore, placeholderRows);
            return SolChainResetResult.Rejected(
                rowsBefore,
                "chain_already_valid: existen filas con prev_hash real, el reset solo aplica a placeholders");
        }

        // An empty table commits as a no-op and reports zero before and zero deleted.
        if (rowsBefore == 0)
        {
            // Tabla vacía — nada que hacer, la transacción se commitea con no-op.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            return SolChainResetResult.Done(0, 0);
        }

        // 3. session_replication_role = replica, limitado a esta transacción (SET LOCAL).
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = dbTx;
            // SET LOCAL limits the replica role to this transaction, so it ends at commit or
            // rollback. With the replica role, ordinary triggers do not fire for the delete.
            cmd.CommandText = "SET LOCAL session_replication_role = replica";
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // 4. Delete de todas las filas placeholder.
        long deleted;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = dbTx;
            // The delete has no filter, relying on the counts above inside the same serializable
            // transaction to have shown that every row is a placeholder.
            cmd.CommandText = "DELETE FROM garbebex_core.sol_events";
            deleted = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogWarning(
            "sol_chain_reset_done rows_deleted={Deleted}",
            deleted);

        return SolChainResetResult.Done(rowsBefore, deleted);
    }


    /// <summary>
    /// Canonicaliza un SolEvent con el esquema de 7 campos — mismo helper del lado Sqlite.
    /// </summary>
    private static string Canonicalize(SolEvent ev)
    {
        // Keys are listed in ordinal order, and the same seven fields must be used on the Sqlite
        // side. Adding, renaming or reformatting a field changes every hash.
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["created_at"] = CanonicalPayloadFormatter.FormatTimestamp(ev.CreatedAt),
            ["empresa_id"] = ev.EmpresaId?.ToString("D"),
            ["event_type"] = ev.EventType,
            ["id"] = ev.Id,
            ["operation"] = ev.Operation,
            ["payload"] = CanonicalPayloadFormatter.ParsePayload(ev.PayloadJson),
            ["user_id"] = ev.UserId?.ToString("D"),
        };
        return CanonicalPayloadFormatter.CanonicalizeFields(fields);
    }

    private static string ComputeSha256Hex(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        // The hex is lower-case so stored hashes compare equal as strings in VerifyChainAsync and
        // against the sentinel length of 64 characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static DateTimeOffset TruncateToMicroseconds(DateTimeOffset value)
    {
        // Ticks son 100ns. Para truncar a micros: descartamos el dígito de los 100ns.
        var micros = (value.UtcTicks / 10) * 10;
        return new DateTimeOffset(micros, TimeSpan.Zero);
    }

    /// <summary>
    /// Determina si la <see cref="DbUpdateException"/> encapsula un fallo de
    /// serialización concurrente (SqlState 40001) en su
    /// <see cref="PostgresException"/> interna.
    /// </summary>
    private static bool IsSerializationFailure(DbUpdateException ex)
    {
        return ex.InnerException is PostgresException pgEx && pgEx.SqlState == "40001";
    }
}
