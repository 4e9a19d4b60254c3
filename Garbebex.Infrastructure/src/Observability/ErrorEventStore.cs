/*
 * Records application errors in a deduplicated table and reports recent ones. RecordAsync scrubs
 * the message and stack, hashes level, source, exception type and scrubbed message into a
 * fingerprint, and upserts one row per fingerprint, bumping its count and last-seen time on
 * repeats. GetSummaryAsync returns the summed counts and the newest rows inside a time window.
 * Each method picks its path by EF provider: raw Npgsql SQL on the context's connection, or a
 * process-wide static dictionary under a lock when the EF InMemory provider is used.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garbebex.Infrastructure.Logging;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Garbebex.Infrastructure.Observability;

/// <summary>
/// A null or whitespace Source is stored as unknown, and a null CorrelationId falls back to the
/// ambient CorrelationContext.Current.
/// </summary>
public sealed record ErrorEventInput(
    ErrorEventLevel Level,
    string Source,
    string Message,
    string? ExceptionType = null,
    string? Stack = null,
    string? CorrelationId = null);

public sealed record ErrorSummaryItem(
    DateTimeOffset OccurredAt,
    string Level,
    string Source,
    string MessageRedacted,
    int Count);

public sealed record ErrorSummary(
    long TotalRecent,
    IReadOnlyList<ErrorSummaryItem> Last);

public sealed class ErrorEventStore : IErrorEventStore
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;
    private readonly ILogger<ErrorEventStore> _logger;

    public ErrorEventStore(
        GarbebexDbContext db,
        TimeProvider time,
        ILogger<ErrorEventStore> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task RecordAsync(ErrorEventInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        var level = input.Level.ToString();
        var source = string.IsNullOrWhiteSpace(input.Source) ? "unknown" : input.Source.Trim();
        var messageRedacted = SecretScrubber.Scrub(input.Message);
        var stackRedacted = input.Stack is null ? null : SecretScrubber.Scrub(input.Stack);
        var correlationId = input.CorrelationId ?? CorrelationContext.Current;
        // The stack and correlation id stay out of the fingerprint, so two events that differ only
        // in stack trace share a row, and that row keeps the first stack it saw.
        var fingerprint = ComputeFingerprint(level, source, input.ExceptionType, messageRedacted);
        var now = _time.GetUtcNow();

        if (IsInMemory())
        {
            InMemoryStore.Upsert(fingerprint, now, level, source, input.ExceptionType, messageRedacted, stackRedacted, correlationId);
            return;
        }

        // The connection belongs to the DbContext; it is opened here only if it is not already
        // open.
        var conn = _db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var cmd = (DbCommand)conn.CreateCommand();
        // On a repeated fingerprint only count, occurred_at and correlation_id change; level,
        // source, stack and first_seen_at keep their values from the first insert, where both
        // timestamps take the same @now.
        cmd.CommandText = @"
INSERT INTO garbebex_core.error_events
    (fingerprint, level, source, exception_type, message_redacted, stack_redacted,
     correlation_id, count, first_seen_at, occurred_at)
VALUES
    (@fingerprint, @level, @source, @exception_type, @message_redacted, @stack_redacted,
     @correlation_id, 1, @now, @now)
ON CONFLICT (fingerprint) DO UPDATE SET
    count = garbebex_core.error_events.count + 1,
    occurred_at = @now,
    correlation_id = EXCLUDED.correlation_id";

        cmd.Parameters.Add(new NpgsqlParameter("@fingerprint", fingerprint));
        cmd.Parameters.Add(new NpgsqlParameter("@level", level));
        cmd.Parameters.Add(new NpgsqlParameter("@source", source));
        // Optional values are passed as DBNull.Value, the ADO.NET representation of SQL NULL.
        cmd.Parameters.Add(new NpgsqlParameter("@exception_type", (object?)input.ExceptionType ?? DBNull.Value));
        cmd.Parameters.Add(new NpgsqlParameter("@message_redacted", messageRedacted));
        cmd.Parameters.Add(new NpgsqlParameter("@stack_redacted", (object?)stackRedacted ?? DBNull.Value));
        cmd.Parameters.Add(new NpgsqlParameter("@correlation_id", (object?)correlationId ?? DBNull.Value));
        cmd.Parameters.Add(new NpgsqlParameter("@now", now));

        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErrorSummary> GetSummaryAsync(int last, TimeSpan window, CancellationToken cancellationToken)
    {
        // since is now minus window; at 12:00 with a one-hour window, rows last seen from 11:00 on
        // are included. A row adds its whole lifetime count to the total whenever its latest
        // occurrence falls in the window.
        var since = _time.GetUtcNow() - window;
        if (IsInMemory())
        {
            return InMemoryStore.Summary(last, since);
        }

        var conn = _db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // Total = SUM(count) over window – a single aggregate query.
        await using var totalCmd = (DbCommand)conn.CreateCommand();
        totalCmd.CommandText = "SELECT COALESCE(SUM(count), 0) FROM garbebex_core.error_events WHERE occurred_at >= @since";
        totalCmd.Parameters.Add(new NpgsqlParameter("@since", since));
        var totalScalar = await totalCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COALESCE turns an empty window into 0 instead of NULL, and Convert.ToInt64 accepts
        // whichever numeric type the driver returns for the SUM.
        var total = Convert.ToInt64(totalScalar);

        // The list capacity is last, so a negative last throws ArgumentOutOfRangeException here
        // before the list query runs.
        var items = new List<ErrorSummaryItem>(last);
        await using var cmd = (DbCommand)conn.CreateCommand();
        // This list is limited to the window, like the total; the in-memory path filters
        // both by since.
        cmd.CommandText = @"
SELECT occurred_at, level, source, message_redacted, count
  FROM garbebex_core.error_events
 WHERE occurred_at >= @since
 ORDER BY occurred_at DESC
 LIMIT @last";
        cmd.Parameters.Add(new NpgsqlParameter("@since", since));
        cmd.Parameters.Add(new NpgsqlParameter("@last", last));

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The stored timestamp is read back as UTC by pairing it with a zero offset.
            items.Add(new ErrorSummaryItem(
                new DateTimeOffset(reader.GetDateTime(0), TimeSpan.Zero),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt32(4)));
        }

        return new ErrorSummary(total, items);
    }

    /// <summary>
    /// The raw-connection path needs a relational provider, so this check sends the EF InMemory
    /// provider to the static store instead; a null provider name counts as relational.
    /// </summary>
    private bool IsInMemory()
    {
        // EF InMemory provider name contains "InMemory".
        return _db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private static string ComputeFingerprint(string level, string source, string? exceptionType, string messageRedacted)
    {
        // Example: level Error, source api after trimming, no exception type and message boom give
        // the input Error|api||boom, whose SHA-256 hash becomes a 64-character lowercase hex
        // string.
        var raw = string.Join('|', level, source, exceptionType ?? string.Empty, messageRedacted);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    internal static void ResetInMemory() => InMemoryStore.Clear();

    private static class InMemoryStore
    {
        /// <summary>
        /// These fields are static, so every ErrorEventStore instance in the process shares one set
        /// of rows; the lock serializes upserts, summaries and clears, and ResetInMemory empties
        /// it.
        /// </summary>
        private static readonly object Lock = new();
        private static readonly Dictionary<string, Row> Rows = new(StringComparer.Ordinal);

        public static void Upsert(
            string fingerprint,
            DateTimeOffset now,
            string level,
            string source,
            string? exceptionType,
            string messageRedacted,
            string? stackRedacted,
            string? correlationId)
        {
            lock (Lock)
            {
                // Mirrors the SQL ON CONFLICT branch: only Count, OccurredAt and CorrelationId
                // change, matching the settable properties of Row.
                if (Rows.TryGetValue(fingerprint, out var existing))
                {
                    existing.Count += 1;
                    existing.OccurredAt = now;
                    existing.CorrelationId = correlationId;
                    return;
                }

                Rows[fingerprint] = new Row
                {
                    Level = level,
                    Source = source,
                    ExceptionType = exceptionType,
                    MessageRedacted = messageRedacted,
                    StackRedacted = stackRedacted,
                    CorrelationId = correlationId,
                    Count = 1,
                    FirstSeenAt = now,
                    OccurredAt = now,
                };
            }
        }

        public static ErrorSummary Summary(int last, DateTimeOffset since)
        {
            lock (Lock)
            {
                // Filtering, totalling and ordering all happen inside the lock, and results are
                // copied into new ErrorSummaryItem objects, so callers never hold the mutable
                // rows.
                var filtered = Rows.Values.Where(r => r.OccurredAt >= since).ToList();
                var total = filtered.Sum(r => (long)r.Count);
                var items = filtered
                    .OrderByDescending(r => r.OccurredAt)
                    .Take(last)
                    .Select(r => new ErrorSummaryItem(r.OccurredAt, r.Level, r.Source, r.MessageRedacted, r.Count))
                    .ToList();
                return new ErrorSummary(total, items);
            }
        }

        public static void Clear()
        {
            lock (Lock)
            {
                Rows.Clear();
            }
        }

        private sealed class Row
        {
            public required string Level { get; init; }
            public required string Source { get; init; }
            public string? ExceptionType { get; init; }
            public required string MessageRedacted { get; init; }
            public string? StackRedacted { get; init; }
            public string? CorrelationId { get; set; }
            public int Count { get; set; }
            public DateTimeOffset FirstSeenAt { get; init; }
            public DateTimeOffset OccurredAt { get; set; }
        }
    }
}
