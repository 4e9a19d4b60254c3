/*
 * Appends authentication audit events to PostgreSQL as a SHA-256 hash chain and reads, counts and
 * verifies them. AppendAsync validates and normalizes the event, fixes its timestamp once, then
 * retries AppendOnceAsync on serialization conflicts. Each attempt reads the chain tail, reserves
 * an id, hashes the previous hash plus the canonical form of the new row, and inserts it in one
 * SERIALIZABLE transaction. VerifyChainAsync later replays the same hashing over stored rows in id
 * order. Any field the canonical form reads must therefore come back from the database exactly as
 * it was hashed.
 */
using System.Data;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Garbebex.Infrastructure.Audit;

/// <summary>
/// Implementación del <see cref="IAuthAuditLog"/> sobre PostgreSQL. Aplica el header de
/// contrato del 2026-05-16: <c>PrevHash</c>/<c>Hash</c> SHA-256 encadenados, función SQL
/// <c>garbebex_core.auth_chain_tail_hash()</c> para leer el tail.
///
/// <para><b>Concurrencia</b>: bajo SERIALIZABLE la inserción dispara SQLSTATE 40001 si dos
/// transacciones leen el mismo tail y ambas intentan insertar. Se reintenta con backoff
/// exponencial 20-500 ms + jitter hasta 12 intentos.</para>
///
/// <para>Con el provider <c>InMemory</c> (tests) se usa un path simplificado sin transacción.</para>
/// </summary>
public sealed class PostgresAuthAuditLog :
    IAuthAuditLog,
    IHashChainAuditLog<AuthEvent>
{
    /// <summary>Hash genesis (64 ceros) cuando la cadena está vacía.</summary>
    private const string GenesisPrevHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>Reintentos en caso de SQLSTATE 40001 (serialization_error bajo SERIALIZABLE).</summary>
    private const int MaxAppendRetries = 12;

    /// <summary>
    /// Shared scoped context: appends, queries and the raw commands all use its connection and
    /// current transaction.
    /// </summary>
    private readonly GarbebexDbContext _db;
    /// <summary>
    /// Source of "now" for append timestamps and for the 24-hour window, so tests can control time.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger<PostgresAuthAuditLog> _logger;

    /// <summary>
    /// Fails fast with ArgumentNullException if any dependency is null.
    /// </summary>
    public PostgresAuthAuditLog(
        GarbebexDbContext db,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<PostgresAuthAuditLog> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validates the event type before touching the database, so a rejected type never consumes a
    /// retry or a sequence value.
    /// </summary>
    public async Task<AuthEvent> AppendAsync(AuthEvent ev, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ev);

        if (!AuthEventType.All.Contains(ev.EventType))
        {
            throw new ArgumentException($"event_type '{ev.EventType}' no está en la whitelist", nameof(ev));
        }

        // Null, empty or whitespace payloads are stored and hashed as "{}", so the jsonb insert
        // always gets valid JSON.
        var payloadJson = string.IsNullOrWhiteSpace(ev.PayloadJson) ? "{}" : ev.PayloadJson;
        // Computed once outside the loop, so every retry reuses the same CreatedAt while tail and
        // id are re-read per attempt.
        var now = TruncateToMicroseconds(_time.GetUtcNow());

        Exception? lastEx = null;
        // Only serialization failures are caught; any other exception escapes on the first
        // attempt.
        for (var attempt = 1; attempt <= MaxAppendRetries; attempt++)
        {
            try
            {
                return await AppendOnceAsync(ev, payloadJson, now, cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException ex) when (IsSerializationFailure(ex))
            {
                lastEx = ex;
                _logger.LogWarning(
                    "auth_audit_serialization_conflict attempt={Attempt}/{Max} event_type={EventType}",
                    attempt, MaxAppendRetries, ev.EventType);
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (PostgresException pex) when (pex.SqlState == "40001")
            {
                lastEx = pex;
                _logger.LogWarning(
                    "auth_audit_pg_serialization_conflict attempt={Attempt}/{Max}",
                    attempt, MaxAppendRetries);
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only after all attempts hit conflicts; the last conflict is kept as the inner
        // exception.
        throw new InvalidOperationException(
            $"auth_audit_append_failed tras {MaxAppendRetries} retries de serialización", lastEx);
    }

    /// <summary>
    /// Delay grows 20, 40, 80, 160, 320 ms for attempts 1 to 5, then caps at 500 ms from attempt 6
    /// (640 would exceed it). Each delay gets 0 to 24 ms of jitter.
    /// </summary>
    private static async Task DelayBeforeRetryAsync(int attempt, CancellationToken cancellationToken)
    {
        // No delay after the final attempt, since the loop ends and throws immediately.
        if (attempt >= MaxAppendRetries)
        {
            return;
        }
        // Backoff exponencial 20-500 ms + jitter.
        var backoffMs = Math.Min(20 * (1 << Math.Min(attempt - 1, 8)), 500);
        // Jitter spreads out writers that failed on the same tail so they do not collide again in
        // lockstep.
        var jitterMs = Random.Shared.Next(0, 25);
        await Task.Delay(TimeSpan.FromMilliseconds(backoffMs + jitterMs), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One append attempt. Tail read, id reservation and insert share one transaction, so a
    /// concurrent append that commits first turns this one into SQLSTATE 40001.
    /// </summary>
    private async Task<AuthEvent> AppendOnceAsync(
        AuthEvent ev, string payloadJson, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // En provider InMemory no podemos correr transaction SERIALIZABLE; ramificamos a
        // un path simplificado pero idéntico en lógica.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return await AppendInMemoryAsync(ev, payloadJson, now, cancellationToken).ConfigureAwait(false);
        }

        // Disposed by await using, so any exception before CommitAsync leaves the transaction
        // uncommitted.
        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);

        // 1) Lee tail dentro de la misma transacción SERIALIZABLE — si otra inserta y
        //    commitea, nuestro INSERT subsiguiente fallará con SQLSTATE 40001.
        var conn = _db.Database.GetDbConnection();
        string prevHash;
        await using (var lookupCmd = conn.CreateCommand())
        {
            // Raw commands do not pick up the EF transaction automatically; without this the read
            // would run outside the SERIALIZABLE snapshot.
            lookupCmd.Transaction = _db.Database.CurrentTransaction?.GetDbTransaction();
            lookupCmd.CommandText = "SELECT garbebex_core.auth_chain_tail_hash()";
            var r = await lookupCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // A NULL result from the tail function (DBNull, which is not a string) starts the
            // chain at the genesis hash.
            prevHash = r as string ?? GenesisPrevHash;
        }

        // 2) Calcula el id de antemano (nextval) para el canónico. PostgreSQL nextval es
        //    consistente incluso bajo SERIALIZABLE — no consume cerrojos extra.
        long nextId;
        // Sequence values are not returned on rollback in PostgreSQL, so a retried attempt leaves
        // a gap in ids. Verification only follows rows in id order and does not require
        // consecutive ids.
        await using (var lookupCmd = conn.CreateCommand())
        {
            lookupCmd.Transaction = _db.Database.CurrentTransaction?.GetDbTransaction();
            lookupCmd.CommandText = "SELECT nextval('garbebex_core.auth_events_id_seq')";
            var ch = await lookupCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Assumes the sequence returns a bigint, which unboxes to long.
            nextId = (long)ch!;
        }

        // 3) Construye el evento final con prev_hash + hash antes del INSERT.
        var preComputed = new AuthEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            UserId = ev.UserId,
            SessionId = ev.SessionId,
            IpAddress = ev.IpAddress,
            UserAgent = ev.UserAgent,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash,
        };
        // Canonicalized while Hash is still unset; VerifyChainAsync canonicalizes the stored row,
        // so both sides must feed the formatter the same field values.
        var canonical = CanonicalPayloadFormatter.Canonicalize(preComputed);
        // The link rule: hash = SHA-256(prevHash + canonical). Changing the concatenation order or
        // separator breaks verification of every existing row.
        var hash = ComputeSha256Hex(prevHash + canonical);

        // 4) INSERT explícito con id provisto (no DEFAULT).
        await using (var insertCmd = (NpgsqlCommand)conn.CreateCommand())
        {
            // Casts to the Npgsql types because NpgsqlParameter and NpgsqlCommand are used
            // directly below.
            insertCmd.Transaction = (NpgsqlTransaction?)_db.Database.CurrentTransaction?.GetDbTransaction();
            // The id is supplied explicitly because it is already part of the hashed canonical
            // form; a DEFAULT id could differ.
            insertCmd.CommandText = """
                INSERT INTO garbebex_core.auth_events
                    (id, event_type, user_id, session_id, ip_address, user_agent, payload, created_at, prev_hash, hash)
                VALUES
                    (@id, @event_type, @user_id, @session_id, @ip_address::inet, @user_agent, @payload::jsonb, @created_at, @prev_hash, @hash)
                """;
            insertCmd.Parameters.Add(new NpgsqlParameter("@id", nextId));
            insertCmd.Parameters.Add(new NpgsqlParameter("@event_type", ev.EventType));
            // The explicit Uuid type lets a DBNull value still bind as a uuid column.
            insertCmd.Parameters.Add(new NpgsqlParameter("@user_id", ev.UserId ?? (object)DBNull.Value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Uuid });
            insertCmd.Parameters.Add(new NpgsqlParameter("@session_id", ev.SessionId ?? (object)DBNull.Value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Uuid });
            // Bound as text and cast to inet in SQL; an unparsable address fails the insert rather
            // than retrying.
            insertCmd.Parameters.Add(new NpgsqlParameter("@ip_address", ev.IpAddress ?? (object)DBNull.Value));
            insertCmd.Parameters.Add(new NpgsqlParameter("@user_agent", ev.UserAgent ?? (object)DBNull.Value));
            insertCmd.Parameters.Add(new NpgsqlParameter("@payload", payloadJson));
            insertCmd.Parameters.Add(new NpgsqlParameter("@created_at", now));
            insertCmd.Parameters.Add(new NpgsqlParameter("@prev_hash", prevHash));
            insertCmd.Parameters.Add(new NpgsqlParameter("@hash", hash));
            await insertCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The record is copied with the computed hash; the returned value matches what was
        // inserted.
        return preComputed with { Hash = hash };
    }

    /// <summary>
    /// Test path without transactions: the tail is the highest-id row, so concurrent appends here
    /// are not serialized.
    /// </summary>
    private async Task<AuthEvent> AppendInMemoryAsync(
        AuthEvent ev, string payloadJson, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Path de tests: solo verifica el contrato del header (sin SERIALIZABLE real).
        var lastRow = await _db.AuthEvents
            .OrderByDescending(e => e.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        var prevHash = lastRow?.Hash ?? GenesisPrevHash;
        // Ids start at 1 on an empty set and follow the last row otherwise, e.g. last id 7 gives
        // 8.
        var nextId = (lastRow?.Id ?? 0) + 1;

        var preComputed = new AuthEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            UserId = ev.UserId,
            SessionId = ev.SessionId,
            IpAddress = ev.IpAddress,
            UserAgent = ev.UserAgent,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash,
        };
        var canonical = CanonicalPayloadFormatter.Canonicalize(preComputed);
        var hash = ComputeSha256Hex(prevHash + canonical);

        var final = preComputed with { Hash = hash };
        _db.AuthEvents.Add(final);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return final;
    }

    /// <summary>
    /// Paging is cursor-style: pass the oldest CreatedAt from the previous page as before, because
    /// the comparison is strictly less-than. Rows come newest first.
    /// </summary>
    public async Task<IReadOnlyList<AuthEvent>> GetByUserAsync(
        Guid userId,
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken)
    {
        IQueryable<AuthEvent> q = _db.AuthEvents.AsNoTracking().Where(e => e.UserId == userId);
        if (before.HasValue)
        {
            var cutoff = before.Value;
            q = q.Where(e => e.CreatedAt < cutoff);
        }
        // A null, empty or whitespace filter means all event types.
        if (!string.IsNullOrWhiteSpace(eventTypeFilter))
        {
            q = q.Where(e => e.EventType == eventTypeFilter);
        }
        // limit goes straight to Take.
        var rows = await q.OrderByDescending(e => e.CreatedAt).Take(limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    public async Task<IReadOnlyList<AuthEvent>> GetAllAsync(
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken)
    {
        // Same filters and ordering as GetByUserAsync but across all users.
        IQueryable<AuthEvent> q = _db.AuthEvents.AsNoTracking().AsQueryable();
        if (before.HasValue)
        {
            var cutoff = before.Value;
            q = q.Where(e => e.CreatedAt < cutoff);
        }
        if (!string.IsNullOrWhiteSpace(eventTypeFilter))
        {
            q = q.Where(e => e.EventType == eventTypeFilter);
        }
        var rows = await q.OrderByDescending(e => e.CreatedAt).Take(limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Alias kept for the interface; behaves exactly like GetAllAsync.
    /// </summary>
    public Task<IReadOnlyList<AuthEvent>> GetPagedAsync(
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken)
        => GetAllAsync(limit, before, eventTypeFilter, cancellationToken);

    /// <summary>
    /// Checks the chain from its first id. With maxEvents only that prefix is verified, and the
    /// first rows are loaded into memory.
    /// </summary>
    public async Task<HashChainVerification> VerifyChainAsync(long? maxEvents, CancellationToken cancellationToken)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        IQueryable<AuthEvent> q = _db.AuthEvents.AsNoTracking().OrderBy(e => e.Id);
        var events = maxEvents.HasValue
            ? await q.Take((int)maxEvents.Value).ToListAsync(cancellationToken).ConfigureAwait(false)
            : await q.ToListAsync(cancellationToken).ConfigureAwait(false);

        // Each row's PrevHash must equal the previous row's Hash, starting from the genesis
        // constant.
        var expectedPrev = GenesisPrevHash;
        long checked_ = 0;
        foreach (var ev in events)
        {
            checked_++;
            var canonical = CanonicalPayloadFormatter.Canonicalize(ev);
            var expectedHash = ComputeSha256Hex(expectedPrev + canonical);
            // Stops at the first row whose link or own hash does not match; TotalChecked then
            // includes that row.
            if (ev.PrevHash != expectedPrev || ev.Hash != expectedHash)
            {
                sw.Stop();
                return new HashChainVerification(
                    Valid: false,
                    TotalChecked: checked_,
                    BrokenAt: ev.Id,
                    ExpectedHash: expectedHash,
                    ActualHash: ev.Hash,
                    ElapsedMs: sw.ElapsedMilliseconds);
            }
            // Advances to the stored hash, which here equals the recomputed one because of the
            // check above.
            expectedPrev = ev.Hash;
        }
        sw.Stop();
        // An empty table verifies as valid with TotalChecked 0.
        return new HashChainVerification(
            Valid: true,
            TotalChecked: checked_,
            BrokenAt: null,
            ExpectedHash: null,
            ActualHash: null,
            ElapsedMs: sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Counts every row, with no filters.
    /// </summary>
    public Task<long> CountTotalAsync(CancellationToken cancellationToken)
        => _db.AuthEvents.LongCountAsync(cancellationToken);

    public async Task<IReadOnlyList<EventTypeCount>> CountByTypeLast24hAsync(CancellationToken cancellationToken)
    {
        // Uses the untruncated clock; the window includes rows exactly 24 hours old.
        var since = _time.GetUtcNow().AddHours(-24);
        var rows = await _db.AuthEvents.AsNoTracking()
            .Where(e => e.CreatedAt >= since)
            .GroupBy(e => e.EventType)
            .Select(g => new EventTypeCount(g.Key, g.LongCount()))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    /// <summary>SHA-256 hex lowercase de la entrada UTF-8 (mismo algoritmo que pgcrypto en SQL).</summary>
    private static string ComputeSha256Hex(string input)
    {
        // Hex is lowercased so stored hashes always use one letter case.
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // SHA-256 yields 32 bytes, so the result is always 64 hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Trunca a microsegundos para que el canónico UTC matchee con el round-trip de Postgres timestamptz.</summary>
    private static DateTimeOffset TruncateToMicroseconds(DateTimeOffset value)
    {
        // Ticks → microsegundos: 10 ticks = 1 µs.
        var utc = value.UtcTicks;
        // Removes sub-microsecond ticks, e.g. UtcTicks ending in 57 becomes ending in 50. The
        // value then matches timestamptz precision after a round trip, and the offset is
        // normalized to UTC.
        var truncated = utc - (utc % 10L);
        return new DateTimeOffset(truncated, TimeSpan.Zero);
    }

    /// <summary>
    /// Matches only a direct inner PostgresException with code 40001; other DbUpdateException
    /// causes are not retried.
    /// </summary>
    private static bool IsSerializationFailure(DbUpdateException ex)
    {
        // EF Core envuelve PostgresException(40001) dentro de DbUpdateException.InnerException.
        return ex.InnerException is PostgresException { SqlState: "40001" };
    }
}
