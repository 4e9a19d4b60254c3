/*
 * Appends audit events to a hash chain stored in garbebex_core.rules_events, and also pages
 * through those events, counts them and re-verifies the chain. Each event's hash is the lowercase
 * hex SHA-256 of the previous event's hash followed by a canonical string of its id, type, payload
 * and timestamp. The append path and both verify paths must therefore build that string the same
 * way, through Canonicalize. AppendAsync fixes the timestamp once, then retries AppendOnceAsync on
 * PostgreSQL serialization failures; each attempt reads the chain tail and a sequence value and
 * inserts the row inside one serializable transaction. Each operation checks the EF Core provider
 * name first, and for the InMemory provider uses a process-wide static store with the same hashing
 * instead of SQL.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text;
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
/// Implementación del <see cref="IRulesAuditLog"/> usando un append-only
/// hash-chain sobre <c>garbebex_core.rules_events</c>.
/// </summary>
/// <remarks>
/// <para>
/// Estrategia: <c>SERIALIZABLE</c> tx + retry con backoff jitter ante <c>40001</c>.
/// En InMemory provider (tests unitarios) el store en-memoria aplica idéntica lógica.
/// </para>
/// </remarks>
public sealed class PostgresRulesAuditLog : IRulesAuditLog, IHashChainAuditLog<RulesEvent>
{
    /// <summary>
    /// Stored as the prev_hash of the first event in the chain, and used as the starting expected
    /// predecessor when verifying, so both sides agree on where the chain begins.
    /// </summary>
    private const string GenesisPrevHash = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// Total number of attempts, counting the first one, before AppendAsync gives up with
    /// InvalidOperationException.
    /// </summary>
    private const int MaxAppendRetries = 12;

    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;
    private readonly ILogger<PostgresRulesAuditLog> _logger;

    public PostgresRulesAuditLog(GarbebexDbContext db, TimeProvider time, ILogger<PostgresRulesAuditLog> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<RulesEvent> AppendAsync(RulesEvent ev, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ev);
        // Rejects any type outside RulesEventType.All before any database work, so no retry is
        // ever spent on an invalid event.
        if (!RulesEventType.All.Contains(ev.EventType))
            throw new ArgumentException($"event_type '{ev.EventType}' no está en la whitelist", nameof(ev));

        // A null, empty or whitespace payload is stored and hashed as an empty JSON object, which
        // keeps the jsonb cast in the INSERT and the payload parsing in Canonicalize working.
        var payloadJson = string.IsNullOrWhiteSpace(ev.PayloadJson) ? "{}" : ev.PayloadJson;
        // Taken once, outside the retry loop, so every attempt hashes and stores the same
        // timestamp.
        var now = TruncateToMicroseconds(_time.GetUtcNow());

        // Kept so the final exception carries the last serialization failure as its inner
        // exception.
        Exception? lastEx = null;

        // Only serialization failures are caught; any other exception, including cancellation,
        // leaves this loop at once.
        for (int attempt = 1; attempt <= MaxAppendRetries; attempt++)
        {
            try
            {
                var ev2 = await AppendOnceAsync(ev, payloadJson, now, cancellationToken).ConfigureAwait(false);
                return ev2;
            }
            catch (DbUpdateException ex) when (IsSerializationFailure(ex))
            {
                lastEx = ex;
                _logger.LogWarning(
                    "rules_audit_serialization_conflict attempt={Attempt}/{Max} event_type={EventType}",
                    attempt, MaxAppendRetries, ev.EventType);
                // After the last attempt the delay returns immediately and the loop falls through
                // to the throw.
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (PostgresException pgex) when (pgex.SqlState == PostgresErrorCodes.SerializationFailure)
            {
                lastEx = pgex;
                _logger.LogWarning(
                    "rules_audit_pg_serialization_conflict attempt={Attempt}/{Max}",
                    attempt, MaxAppendRetries);
                await DelayBeforeRetryAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException(
            $"rules_audit_append_failed tras {MaxAppendRetries} retries de serialización",
            lastEx);
    }

    private static async Task DelayBeforeRetryAsync(int attempt, CancellationToken cancellationToken)
    {
        // No wait after the final attempt, because nothing follows it but the exception.
        if (attempt >= MaxAppendRetries)
            return;

        // The exponent is capped at 8 so the shift stays small. The 500 ms cap on the next line
        // already applies from attempt 6 onward.
        var powAttempt = Math.Min(attempt - 1, 8);
        // Base wait is 20 ms doubled per attempt and capped at 500 ms. Attempt 1 gives 20, attempt
        // 3 gives 80, attempt 5 gives 320, and attempt 6 would give 640 but is capped to 500.
        var baseMs = Math.Min(20 * (1 << powAttempt), 500);
        // Adds 0 to 24 ms of random jitter so concurrent writers that conflicted together do not
        // retry in lockstep.
        var jitter = Random.Shared.Next(0, 25);
        await Task.Delay(TimeSpan.FromMilliseconds(baseMs + jitter), cancellationToken).ConfigureAwait(false);
    }

    private async Task<RulesEvent> AppendOnceAsync(
        RulesEvent ev,
        string payloadJson,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Test path: the InMemory provider supports neither transactions nor raw SQL, so the
        // static store builds the chain instead.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true)
            return await AppendInMemoryAsync(ev, payloadJson, now, cancellationToken).ConfigureAwait(false);

        // Serializable isolation makes two concurrent appends that read the same tail conflict
        // with 40001, so only one of them can link to that tail.
        await using var tx = await _db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);

        var conn = _db.Database.GetDbConnection();
        // The raw ADO.NET commands must be enlisted in the EF transaction explicitly, otherwise
        // they would run outside it.
        var dbTx = _db.Database.CurrentTransaction!.GetDbTransaction();

        string prevHash;
        await using (var lookupCmd = conn.CreateCommand())
        {
            lookupCmd.Transaction = dbTx;
            lookupCmd.CommandText = "SELECT garbebex_core.rules_chain_tail_hash()";
            var result = await lookupCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // If the tail lookup yields anything but a string, such as a DBNull result, the event
            // is treated as the first one and links to the genesis value.
            prevHash = result as string ?? GenesisPrevHash;
        }

        long nextId;
        await using (var lookupCmd = conn.CreateCommand())
        {
            lookupCmd.Transaction = dbTx;
            // The id is drawn from the table's own serial sequence before the insert, because the
            // id is part of the hashed content. A PostgreSQL sequence value is not returned on
            // rollback, so ids can have gaps; verification only relies on id order.
            lookupCmd.CommandText =
                "SELECT nextval(pg_get_serial_sequence('garbebex_core.rules_events', 'id'))";
            var nextVal = await lookupCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            nextId = (long)nextVal!;
        }

        // Holds exactly the fields that Canonicalize reads, so the hash covers the same values
        // that are then inserted.
        var preComputed = new RulesEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash
        };

        var canonicalJson = Canonicalize(preComputed);
        // The predecessor hash is prepended to the canonical string rather than included in it.
        // For example, with event 7 the input is event 6's hash text followed directly by event
        // 7's canonical string.
        var hash = ComputeSha256Hex(prevHash + canonicalJson);

        await using (var insertCmd = (NpgsqlCommand)conn.CreateCommand())
        {
            insertCmd.Transaction = (NpgsqlTransaction)dbTx;
            // The explicit hash column holds the chained hash; payload is cast to jsonb on the
            // server from the JSON text.
            insertCmd.CommandText = """
            INSERT INTO garbebex_core.rules_events
                (id, event_type, payload, created_at, prev_hash, hash)
            VALUES
                (@id, @event_type, @payload::jsonb, @created_at, @prev_hash, @hash)
            """;
            insertCmd.Parameters.Add(new NpgsqlParameter("@id", nextId));
            insertCmd.Parameters.Add(new NpgsqlParameter("@event_type", ev.EventType));
            insertCmd.Parameters.Add(new NpgsqlParameter("@payload", payloadJson));
            insertCmd.Parameters.Add(new NpgsqlParameter("@created_at", now));
            insertCmd.Parameters.Add(new NpgsqlParameter("@prev_hash", prevHash));
            insertCmd.Parameters.Add(new NpgsqlParameter("@hash", hash));
            await insertCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // If the commit throws, tx is disposed without committing. A 40001 at this point goes back
        // to AppendAsync for a fresh attempt, which reads a new tail and sequence value.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Returns a copy of the record with the hash filled in; the original ev is not changed.
        return preComputed with { Hash = hash };
    }

    private static async Task<RulesEvent> AppendInMemoryAsync(
        RulesEvent ev, string payloadJson, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var prevEv = await ReadLastEventInMemoryAsync(cancellationToken).ConfigureAwait(false);
        var prevHash = prevEv?.Hash ?? GenesisPrevHash;
        // In memory, ids start at 1 and follow the last added event, with no gaps.
        var nextId = (prevEv?.Id ?? 0) + 1;

        var tmp = new RulesEvent
        {
            Id = nextId,
            EventType = ev.EventType,
            PayloadJson = payloadJson,
            CreatedAt = now,
            PrevHash = prevHash
        };
        var canonicalJson = Canonicalize(tmp);
        var hash = ComputeSha256Hex(prevHash + canonicalJson);

        var stored = tmp with { Hash = hash };
        // This add happens apart from the GetLast read above, since each store call takes the lock
        // on its own.
        InMemoryStore.Add(stored);
        return stored;
    }

    public async Task<IReadOnlyList<RulesEvent>> GetPagedAsync(
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken)
    {
        // The in-memory paging applies the same filters, ordering and limit as the SQL below.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true)
            return InMemoryStore.GetPaged(limit, before, eventTypeFilter);

        var conn = _db.Database.GetDbConnection();
        // The EF connection may not be open when no transaction is active, so it is opened here
        // and left open for the context to manage.
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();

        // Starting with "WHERE 1=1" lets each optional filter simply append "AND ...". Filter
        // values are always bound as parameters, never concatenated into the text.
        var sb = new StringBuilder("""
SELECT id, event_type, payload::text, created_at, prev_hash, hash
  FROM garbebex_core.rules_events
 WHERE 1=1
""");
        if (before.HasValue)
        {
            sb.Append(" AND created_at < @before");
            var param = cmd.CreateParameter();
            param.ParameterName = "@before";
            param.Value = before.Value;
            cmd.Parameters.Add(param);
        }
        if (!string.IsNullOrWhiteSpace(eventTypeFilter))
        {
            sb.Append(" AND event_type = @event_type");
            var param = cmd.CreateParameter();
            param.ParameterName = "@event_type";
            param.Value = eventTypeFilter;
            cmd.Parameters.Add(param);
        }
        // Newest first. The before parameter works as a cursor: passing the created_at of the last
        // row of one page gives the next, older page.
        sb.Append(" ORDER BY created_at DESC LIMIT @limit");
        var limitParam = cmd.CreateParameter();
        limitParam.ParameterName = "@limit";
        limitParam.Value = limit;
        cmd.Parameters.Add(limitParam);

        cmd.CommandText = sb.ToString();

        var list = new List<RulesEvent>(capacity: limit);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            list.Add(new RulesEvent
            {
                Id = reader.GetInt64(0),
                EventType = reader.GetString(1),
                PayloadJson = reader.GetString(2),
                CreatedAt = new DateTimeOffset(reader.GetDateTime(3), TimeSpan.Zero),
                PrevHash = reader.GetString(4),
                Hash = reader.GetString(5)
            });
        }
        return list;
    }

    public async Task<HashChainVerification> VerifyChainAsync(long? maxEvents, CancellationToken cancellationToken)
    {
        // The same walk as below, done over the static store.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true)
            return VerifyChainInMemory(maxEvents);

        var sw = Stopwatch.StartNew();
        var conn = _db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // With maxEvents set, only the oldest N events by id are checked, starting from the
        // genesis value.
        cmd.CommandText = maxEvents is null
            ? "SELECT id, event_type, payload::text, created_at, prev_hash, hash " +
              " FROM garbebex_core.rules_events ORDER BY id ASC"
            : "SELECT id, event_type, payload::text, created_at, prev_hash, hash " +
              " FROM garbebex_core.rules_events ORDER BY id ASC LIMIT @max";
        if (maxEvents is not null)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@max";
            p.Value = maxEvents.Value;
            cmd.Parameters.Add(p);
        }

        // Each row is checked against the hash the verifier computed for the row before, not
        // against that row's stored prev_hash. An edit to any row therefore shows up at that row.
        var expectedPrev = GenesisPrevHash;
        long checkedCount = 0;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            checkedCount++;
            var ev = new RulesEvent
            {
                Id = reader.GetInt64(0),
                EventType = reader.GetString(1),
                PayloadJson = reader.GetString(2),
                CreatedAt = new DateTimeOffset(reader.GetDateTime(3), TimeSpan.Zero),
                PrevHash = reader.GetString(4),
                Hash = reader.GetString(5)
            };

            var canonical = Canonicalize(ev);
            // For example, if the payload of row 2 of rows 1 to 3 was edited, the hash computed
            // here no longer matches the stored one. The result then has Valid false, BrokenAt 2
            // and TotalChecked 2.
            var computed = ComputeSha256Hex(expectedPrev + canonical);

            // Both links are checked: the stored prev_hash must equal the verifier's running
            // value, and the stored hash must equal the recomputed one.
            if (ev.PrevHash != expectedPrev || ev.Hash != computed)
            {
                sw.Stop();
                return new HashChainVerification(
                    Valid: false,
                    TotalChecked: checkedCount,
                    BrokenAt: ev.Id,
                    ExpectedHash: computed,
                    ActualHash: ev.Hash,
                    ElapsedMs: sw.ElapsedMilliseconds);
            }
            // The chain moves on using the stored hash, which has just been proven equal to the
            // computed one.
            expectedPrev = ev.Hash;
        }
        sw.Stop();
        return new HashChainVerification(
            Valid: true,
            TotalChecked: checkedCount,
            BrokenAt: null,
            ExpectedHash: null,
            ActualHash: expectedPrev == GenesisPrevHash ? null : expectedPrev,
            ElapsedMs: sw.ElapsedMilliseconds);
    }

    public async Task<long> CountTotalAsync(CancellationToken cancellationToken)
    {
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true)
            return InMemoryStore.CountTotal();

        var conn = _db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM garbebex_core.rules_events";
        var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // count(*) returns bigint, which the provider gives back as a long.
        return (long)(result ?? 0L);
    }

    /// <summary>
    /// Canonicaliza los campos <c>created_at</c>, <c>event_type</c>, <c>id</c> y
    /// <c>payload</c>. Usado por ambos paths de cómputo (Append y Verify) para
    /// garantizar reproducibilidad bit-a-bit.
    /// </summary>
    private static string Canonicalize(RulesEvent ev) => CanonicalPayloadFormatter.CanonicalizeFields(
        new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["created_at"] = CanonicalPayloadFormatter.FormatTimestamp(ev.CreatedAt),
            ["event_type"] = ev.EventType,
            ["id"] = ev.Id,
            ["payload"] = CanonicalPayloadFormatter.ParsePayload(ev.PayloadJson)
        });

    private static string ComputeSha256Hex(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
        // Lowercase hex, 64 characters for SHA-256. Stored and recomputed hashes are compared as
        // plain strings, so the casing must stay the same on both paths.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static DateTimeOffset TruncateToMicroseconds(DateTimeOffset value)
    {
        // Compatibilidad con PostgreSQL timestamptz (microsegundos).
        var redondeado = (value.UtcTicks / 10) * 10;
        return new DateTimeOffset(redondeado, TimeSpan.Zero);
    }

    private static bool IsSerializationFailure(DbUpdateException ex)
    {
        // Matches only a PostgresException directly inside the EF exception, with SQLSTATE 40001.
        return ex.InnerException is PostgresException pg
            && pg.SqlState == PostgresErrorCodes.SerializationFailure;
    }

    // ------------------------------------------------------------------
    // InMemory provider helper — conserva el shape completo de la chain
    // ------------------------------------------------------------------

    private static Task<RulesEvent?> ReadLastEventInMemoryAsync(CancellationToken _) =>
        Task.FromResult(InMemoryStore.GetLast());

    /// <summary>
    /// Follows the same steps and gives the same result shape as the SQL verification, over the
    /// store's events sorted by id.
    /// </summary>
    private static HashChainVerification VerifyChainInMemory(long? maxEvents)
    {
        var sw = Stopwatch.StartNew();
        var ordered = InMemoryStore.GetAllOrderedById(maxEvents);
        var expectedPrev = GenesisPrevHash;
        long count = 0;
        foreach (var ev in ordered)
        {
            count++;
            var canonical = Canonicalize(ev);
            var computed = ComputeSha256Hex(expectedPrev + canonical);
            if (ev.PrevHash != expectedPrev || ev.Hash != computed)
            {
                sw.Stop();
                return new HashChainVerification(
                    Valid: false,
                    TotalChecked: count,
                    BrokenAt: ev.Id,
                    ExpectedHash: computed,
                    ActualHash: ev.Hash,
                    ElapsedMs: sw.ElapsedMilliseconds);
            }
            expectedPrev = ev.Hash;
        }
        sw.Stop();
        return new HashChainVerification(
            Valid: true,
            TotalChecked: count,
            BrokenAt: null,
            ExpectedHash: null,
            ActualHash: expectedPrev == GenesisPrevHash ? null : expectedPrev,
            ElapsedMs: sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Clears the process-wide store. Because it is static, events stay there across contexts and
    /// tests until this is called.
    /// </summary>
    internal static void ResetInMemory() => InMemoryStore.Clear();

    /// <summary>
    /// Store estático y thread-safe para el path InMemory (tests unitarios que
    /// no usan Npgsql real).
    /// </summary>
    private static class InMemoryStore
    {
        private static readonly object Lock = new();
        /// <summary>
        /// Shared by every instance in the process; every access goes through Lock.
        /// </summary>
        private static readonly List<RulesEvent> Events = [];

        public static void Add(RulesEvent ev)
        {
            lock (Lock) Events.Add(ev);
        }

        public static RulesEvent? GetLast()
        {
            // Returns the most recently added event, which is the chain tail because ids increase
            // by one on each add.
            lock (Lock) return Events.Count == 0 ? null : Events[^1];
        }

        public static List<RulesEvent> GetAllOrderedById(long? max)
        {
            lock (Lock)
            {
                var ordered = Events.OrderBy(e => e.Id);
                // The store's contents are copied into a new list while the lock is held, so
                // callers can iterate it without holding the lock.
                return max is null ? ordered.ToList() : ordered.Take((int)max.Value).ToList();
            }
        }

        public static List<RulesEvent> GetPaged(int limit, DateTimeOffset? before, string? eventType)
        {
            lock (Lock)
            {
                IEnumerable<RulesEvent> q = Events;
                if (before is not null) q = q.Where(e => e.CreatedAt < before.Value);
                // The type filter uses ordinal, case-sensitive comparison, like the equality test
                // in the SQL query.
                if (!string.IsNullOrWhiteSpace(eventType)) q = q.Where(e => string.Equals(e.EventType, eventType, StringComparison.Ordinal));
                return q.OrderByDescending(e => e.CreatedAt).Take(limit).ToList();
            }
        }

        public static long CountTotal()
        {
            lock (Lock) return Events.Count;
        }

        public static void Clear()
        {
            lock (Lock) Events.Clear();
        }
    }
}
