using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garbebex.Infrastructure.Preliquidaciones;

/// <summary>
/// Canonical hash-chain primitives for the preliquidacion source-evidence
/// trail. Single point of truth so the writer and the verifier
/// can never diverge on how a hash is computed.
///
/// Determinism is the core requirement of the chain: appending an event at
/// .NET write-time and re-verifying it later (e.g. when the timestamp was
/// round-tripped through PostgreSQL, which stores timestamptz at microsecond
/// precision vs .NET's 100-ns ticks) MUST yield the exact same bytes. Hence
/// createdAt is always truncated to microseconds via TruncateToMicros before
/// it enters the hash payload, and metadata is rendered
/// with sorted keys ("k=v" joined by '&') rather than relying on any library's
/// dictionary/JSON serialization order.
/// </summary>
public static class PreliquidacionChainHasher
{
    /// <summary>The chain's genesis prev_hash: 32 zero bytes (first event's PrevHash).</summary>
    public static byte[] Genesis() => new byte[32];

    /// <summary>
    /// Truncate to microsecond precision (drop sub-microsecond ticks) so a
    /// value survives a PostgreSQL timestamptz round-trip byte-identically.
    /// </summary>
    public static DateTimeOffset TruncateToMicros(DateTimeOffset value)
    {
        // One microsecond is 10 ticks; e.g. ticks ending ...1237 become ...1230. Ticks are never
        // negative, so this always rounds toward the past.
        var truncatedTicks = value.Ticks - (value.Ticks % 10);
        return new DateTimeOffset(truncatedTicks, value.Offset);
    }

    /// <summary>
    /// Format a (already microsecond-truncated) timestamp as a fixed
    /// "yyyy-MM-ddTHH:mm:ss.ffffffZ" UTC string for hashing. Fixed microsecond
    /// precision regardless of what a caller passed.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Canonical metadata string: "k=v" pairs sorted ordinally by key, joined
    /// by '&'. Deterministic regardless of dictionary or JSON-parse order, so
    /// the same logical metadata always produces the same hash input. '%', '&amp;'
    /// and '=' in keys and values are percent-encoded (see Escape).
    /// </summary>
    public static string CanonicalMetadata(IReadOnlyDictionary<string, string> metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in metadata)
        {
            // Assignment rather than Add, so keys differing only in case both survive under
            // ordinal comparison.
            sorted[kv.Key] = kv.Value;
        }
        return string.Join("&", sorted.Select(kv => Escape(kv.Key) + "=" + Escape(kv.Value)));
    }

    /// <summary>
    /// Canon for a stored (already-serialized) Metadata JSON object:
    /// parse to a string-valued dictionary sorted ordinally by key, so
    /// the hash input is byte-identical regardless of JSON whitespace/key order.
    /// Non-string JSON values fall back to JsonElement.GetRawText().
    /// </summary>
    public static string CanonicalFromStoredJson(string metadataJson)
    {
        // Throws JsonException on malformed input; the disposal returns the document's pooled
        // buffers.
        using var doc = JsonDocument.Parse(metadataJson);
        var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Duplicate JSON keys do not throw here; the last occurrence wins. Throws if the root is
        // not an object.
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // A JSON null is not String kind, so it becomes the literal text null; a string value
            // of "" stays empty, keeping the two distinct.
            dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() ?? string.Empty
                : prop.Value.GetRawText();
        }
        // Same "k=v" joined by '&' shape as CanonicalMetadata, so a row's stored JSON
        // re-canonicalizes to the string hashed at write time when its values are strings.
        return string.Join("&", dict.Select(kv => Escape(kv.Key) + "=" + Escape(kv.Value)));
    }

    /// <summary>
    /// Percent-encodes the separators, so two different dictionaries never render to the same
    /// string; text without '%', '&amp;' or '=' is unchanged, so chains written before hash alike.
    /// </summary>
    private static string Escape(string text)
        => text.Replace("%", "%25").Replace("&", "%26").Replace("=", "%3D");

    /// <summary>
    /// Compute this event's hash:
    /// SHA-256(prevHash ++ UTF8("{EventType}|{EmpresaId}|{PreliquidacionId-or-empty}|{canonicalMetadata}|{FormatTimestamp(createdAt)}")).
    /// PreliquidacionId nullable → segment is empty. createdAt MUST already be
    /// truncated to microseconds (see TruncateToMicros) by the caller.
    /// </summary>
    public static byte[] ComputeHash(
        byte[] prevHash,
        string eventType,
        Guid empresaId,
        Guid? preliquidacionId,
        string canonicalMetadata,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(prevHash);

        // "D" gives the lowercase hyphenated 36-character form; a null id leaves an empty segment,
        // giving "type|empresa||meta|time".
        var preliqSegment = preliquidacionId?.ToString("D", CultureInfo.InvariantCulture) ?? string.Empty;
        var payload = string.Join("|",
            eventType,
            empresaId.ToString("D", CultureInfo.InvariantCulture),
            preliqSegment,
            canonicalMetadata,
            FormatTimestamp(createdAt));

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        // prevHash is prepended raw, not hex, so each hash depends on every earlier event; editing
        // any event changes all later hashes.
        var input = new byte[prevHash.Length + payloadBytes.Length];
        Buffer.BlockCopy(prevHash, 0, input, 0, prevHash.Length);
        Buffer.BlockCopy(payloadBytes, 0, input, prevHash.Length, payloadBytes.Length);

        return SHA256.HashData(input);
    }
}
