using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Audit;

/// <summary>
/// PII redaction for logs + export.
///
/// Contract: Redact(payloadJson) returns a NEW JSON string with the
/// following transformations applied:
///   - email  → first char + "***@" + domain
///   - ip     → first 3 octets + ".0/24" (IPv4) or first 6 bytes + zeros + "/48" (IPv6)
///   - jwt / password / token fields → "[REDACTED]"
///   - payload_json sensitive subfields recursively redacted
/// </summary>
public static class PiiRedactionFormatter
{
    /// <summary>
    /// Keys redacted regardless of depth (case-insensitive
    /// because serializers may normalize casing). Add new
    /// entries as endpoints surface new sensitive fields.
    /// </summary>
    private static readonly HashSet<string> SensitiveKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "password_hash",
        "passwordhash",
        "jwt",
        "token",
        "access_token",
        "refresh_token",
        "id_token",
        "signature",
        "current_jwt",
        "garbebex_oauth_token",
        "secret",
        "api_key",
        "client_secret",
        "private_key",
        "ownerSecret",
        "owner_secret",
        "recoveryPassphrase",
        "recovery_passphrase",
        "claveSol",
        "clave_sol",
        "kek",
        "recovery_kek",
        "recoveryKek",
    };

    /// <summary>
    /// Splits on the first '@' only, because the local part excludes '@'; "a@b@c" yields local "a"
    /// and domain "b@c", so a second '@' stays in the domain.
    /// </summary>
    private static readonly Regex EmailRegex = new(
        @"^([^@]+)@(.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Redact a single event's payload_json string. Returns the
    /// serialized JSON with all sensitive subfields replaced.
    /// Used by the ELK exporter + console scrubber to keep PII
    /// out of plaintext log lines.
    /// </summary>
    public static string Redact(string payloadJson)
    {
        // Null, empty or whitespace input yields an empty object rather than throwing, so the
        // exporter always gets valid JSON.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return "{}";
        }

        try
        {
            // JsonDocument rents pooled buffers; the using releases them even when WriteRedacted
            // throws partway.
            using var doc = JsonDocument.Parse(payloadJson);
            using var ms = new MemoryStream();
            using var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false });
            WriteRedacted(writer, doc.RootElement, parentKey: null);
            // Flush must run before ToArray, otherwise buffered bytes are missing from the
            // returned string.
            writer.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (JsonException)
        {
            // Non-JSON payload: return an empty object. Attackers occasionally
            // craft payload_json with bogus content; the exporter
            // must never throw.
            return "{}";
        }
    }

    /// <summary>
    /// Redact a top-level email value. Exposed for the
    /// console-side scrubber which only sees the string form.
    /// </summary>
    public static string RedactEmail(string? email)
    {
        // Empty input returns a placeholder rather than an empty string, so a blank email stays
        // visible as blank in logs.
        if (string.IsNullOrWhiteSpace(email))
        {
            return "<empty>";
        }

        var m = EmailRegex.Match(email);
        if (!m.Success)
        {
            // Bare username without domain → mask every character.
            return new string('*', email.Length);
        }

        var local = m.Groups[1].Value;
        var domain = m.Groups[2].Value;
        var firstChar = local.Length > 0 ? local[0].ToString() : string.Empty;
        return $"{firstChar}***@{domain}";
    }

    /// <summary>
    /// Redact an IP. IPv4 → mask last octet. IPv6 → zero last
    /// 80 bits (48-bit subnet). Unknown → "[REDACTED]".
    /// </summary>
    public static string RedactIp(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return "<empty>";
        }

        // Unparseable text is fully hidden instead of partially masked, since no octet boundary
        // can be trusted.
        if (!IPAddress.TryParse(ip, out var addr))
        {
            return "[REDACTED]";
        }

        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
            var octets = addr.GetAddressBytes();
            octets[3] = 0;
            return new IPAddress(octets).ToString() + "/24";
        }

        // IPv6: zero the low 80 bits
        var bytes = addr.GetAddressBytes();
        // Bytes 6 through 15 are 80 bits; keeping bytes 0 to 5 leaves the 48-bit prefix. Example:
        // "2001:db8:1234:5678::1" becomes "2001:db8:1234::/48".
        for (var i = 6; i < 16; i++)
        {
            bytes[i] = 0;
        }
        return new IPAddress(bytes).ToString() + "/48";
    }

    /// <summary>
    /// parentKey is the nearest enclosing property name; email and IP masking are chosen from it,
    /// not from the value's shape.
    /// </summary>
    private static void WriteRedacted(Utf8JsonWriter writer, JsonElement element, string? parentKey)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in element.EnumerateObject())
                {
                    writer.WritePropertyName(prop.Name);
                    // A sensitive key replaces the whole value, including nested objects or
                    // arrays, with a string, so nothing beneath it is walked.
                    if (SensitiveKeys.Contains(prop.Name))
                    {
                        writer.WriteStringValue("[REDACTED]");
                    }
                    else
                    {
                        WriteRedacted(writer, prop.Value, prop.Name);
                    }
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    // Array items inherit the parent key, so every string in an "email" array is
                    // masked as an email.
                    WriteRedacted(writer, item, parentKey);
                }
                writer.WriteEndArray();
                break;

            case JsonValueKind.String:
                var str = element.GetString() ?? string.Empty;
                if (IsEmailField(parentKey))
                {
                    writer.WriteStringValue(RedactEmail(str));
                }
                else if (IsIpField(parentKey))
                {
                    writer.WriteStringValue(RedactIp(str));
                }
                else
                {
                    writer.WriteStringValue(str);
                }
                break;

            case JsonValueKind.Number:
                // Raw text keeps the number's original digits instead of round-tripping through
                // double, which could change large or precise values.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: false);
                break;

            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;

            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;

            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;

            // Any other kind is written as null so the output stays well-formed JSON.
            default:
                writer.WriteNullValue();
                break;
        }
    }

    private static bool IsEmailField(string? key)
    {
        // Matches "email" and any key ending in "_email", ignoring case, such as "owner_email".
        return key is not null
            && (key.Equals("email", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("_email", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsIpField(string? key)
    {
        // "diagnostic_ip" is already covered by the "_ip" suffix rule; any key ending in "_ip" is
        // masked.
        return key is not null
            && (key.Equals("diagnostic_ip", StringComparison.OrdinalIgnoreCase)
                || key.Equals("ip", StringComparison.OrdinalIgnoreCase)
                || key.Equals("ip_address", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("_ip", StringComparison.OrdinalIgnoreCase));
    }
}
