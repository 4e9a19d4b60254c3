using System.Globalization;
using System.Text;
using System.Text.Json;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Audit.HashChain;

/// <summary>
/// Deterministic byte-string representation of an auth_events row for hash
/// chaining.
///
/// Locked vector: results/references/hash-chain-vectors/CANONICAL_PAYLOAD_REFERENCE.md
///
/// Rules
/// - Keys sorted alphabetically (OrdinalIgnoreCase is NOT used; Ordinal byte
///   compare so the Python reference implementation stays byte-identical).
/// - No whitespace at object/array boundaries (separators are ',' and ':').
/// - Strings encoded as UTF-8 with RFC 8259 escape rules (matches System.Text.Json
///   default; we don't re-implement encoding).
/// - Integers printed without quotes; floats printed via the same shortest-decimal
///   formatter System.Text.Json uses. NaN/Infinity are not allowed in JSON
///   (the canonical order also lists inf/nan as invalid inputs).
/// - Booleans lowercase (true/false). Null is the literal "null" (only legal as
///   a value, never as a key).
/// - TIMESTAMPTZ serialised as ISO-8601 UTC: yyyy-MM-ddTHH:mm:ss.fffffffZ
///   (seven fractional digits, always present).
/// - UUIDs serialised as lowercase 8-4-4-4-12 per parc formatHash at
///   results/references/canonical-payload/spec.md.
/// </summary>
public static class CanonicalPayloadFormatter
{
    /// <summary>
    /// Serialise a full auth_events row for hashing.
    /// Uses System.Text.Json.Utf8JsonWriter with Indented=false.
    /// </summary>
    public static string Canonicalize(AuthEvent ev)
    {
        // Field names are fixed lowercase snake_case; renaming or adding one changes every row's
        // canonical bytes and therefore every chained hash.
        ArgumentNullException.ThrowIfNull(ev);

        // Plain Ordinal dictionary; keys are sorted by CanonicalizeFields.
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["created_at"] = FormatTimestamp(ev.CreatedAt),
            ["event_type"] = ev.EventType,
            ["id"] = ev.Id,
            ["ip_address"] = ev.IpAddress,
            ["payload"] = ParsedPayloadOrRaw(ev.PayloadJson),
            ["session_id"] = ev.SessionId?.ToString("D"),
            ["user_agent"] = ev.UserAgent,
            ["user_id"] = ev.UserId?.ToString("D"),
        };

        // The dictionary's insertion order does not matter; CanonicalizeFields re-sorts it, so the
        // output order depends only on the keys.
        return CanonicalizeFields(fields);
    }

    /// <summary>
    /// Test/spec helper: serialise an arbitrary key/value dict, sorted Ordinal,
    /// values restricted to {null, string, bool, long, int, double, SortedDictionary, object[]};
    /// anything else is written as its ToString() value.
    /// </summary>
    public static string CanonicalizeFields(IReadOnlyDictionary<string, object?> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Ordinal comparison sorts by UTF-16 code unit, so "ID" sorts before "id"; a culture
        // comparer would reorder keys and change the hash.
        var sorted = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kvp in fields)
        {
            // With an ordinal comparer, keys that differ only in case stay distinct entries.
            sorted[kvp.Key] = kvp.Value;
        }

        // No indentation means the output carries no whitespace; a pretty-printed form would hash
        // differently.
        using var ms = new MemoryStream();
        using var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false });
        WriteObject(writer, sorted);
        // Flush before ToArray, otherwise trailing bytes are lost and the hash covers truncated
        // JSON.
        writer.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Test/spec helper: format a single timestamp value the same way the
    /// row serialiser does.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value)
    {
        // ISO-8601 UTC with seven fractional digits.
        return value.UtcDateTime.ToString(
            "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Test/spec helper: parse a payload into its canonical value form. (Test-only convenience
    /// that hides the JsonElement machinery.)
    /// </summary>
    public static object? ParsePayload(string payloadJson)
    {
        return ParsedPayloadOrRaw(payloadJson);
    }

    private static object? ParsedPayloadOrRaw(string payloadJson)
    {
        // A blank payload canonicalizes as an empty object, so blank and "{}" hash identically.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return new SortedDictionary<string, object?>();
        }

        // Parsing and re-serializing gives key order and spacing independent of how the payload
        // was originally stored.
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            // The converted values hold no reference to doc, so disposing it after return is fine.
            return JsonElementToCanonical(doc.RootElement);
        }
        catch (JsonException)
        {
            // Caller (debug audit) wants visibility, not silent coercion.
            return payloadJson;
        }
    }

    private static object? JsonElementToCanonical(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                var map = el.EnumerateObject()
                    .ToDictionary(
                        p => p.Name,
                        p => JsonElementToCanonical(p.Value),
                        StringComparer.Ordinal);
                // Nested objects are re-sorted ordinally, so canonical order applies at every
                // depth, not just at the top.
                return new SortedDictionary<string, object?>(map, StringComparer.Ordinal);
            case JsonValueKind.Array:
                // Arrays keep their element order; only object keys are sorted.
                return el.EnumerateArray()
                    .Select(JsonElementToCanonical)
                    .ToArray();
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Whole numbers that fit in a long keep exact digits; larger values or fractions
                // fall back to double. Example: 1.0 is not an Int64, so it becomes a double.
                return el.TryGetInt64(out var l) ? l : el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
            // Undefined and unknown kinds collapse to null, matching how an explicit JSON null is
            // written.
            default:
                return null;
        }
    }

    private static void WriteObject(Utf8JsonWriter writer, SortedDictionary<string, object?> obj)
    {
        writer.WriteStartObject();
        foreach (var kvp in obj)
        {
            writer.WritePropertyName(kvp.Key);
            WriteValue(writer, kvp.Value);
        }
        writer.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string s:
                writer.WriteStringValue(s);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case long l:
                writer.WriteNumberValue(l);
                break;
            case int i:
                writer.WriteNumberValue(i);
                break;
            case double d:
                // JSON does not allow Infinity/NaN. Treat this as a programmer error.
                writer.WriteNumberValue(d);
                break;
            // Only SortedDictionary is written as an object; any other dictionary type reaches the
            // default branch and becomes its ToString text.
            case SortedDictionary<string, object?> sub:
                WriteObject(writer, sub);
                break;
            // Only object arrays match here; a typed array such as string[] falls through to
            // ToString.
            case object?[] arr:
                writer.WriteStartArray();
                foreach (var item in arr)
                {
                    WriteValue(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                writer.WriteStringValue(value.ToString());
                break;
        }
    }
}
