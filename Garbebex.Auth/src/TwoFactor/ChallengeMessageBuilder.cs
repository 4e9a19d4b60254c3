using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Garbebex.Auth.TwoFactor;

/// <summary>Construcción canónica del mensaje a firmar. Genera los bytes exactos que tendría que firmar el .exe;
/// usado para calcular el mensaje esperado al verificar la firma. El detalle JSON se canonicaliza
/// (keys en orden alfabético, sin whitespace) para que el orden de keys no afecte la verificación.</summary>
public static class ChallengeMessageBuilder
{
    /// <summary>Construye el mensaje canónico para verificación.</summary>
    public static byte[] Build(Guid challengeId, string operation, string detailJson, bool approved, bool biometricUsed, long timestampUnixSeconds)
    {
        // The operation must be non-blank since it is part of the signed payload; detailJson may
        // be empty and becomes "{}".
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(detailJson);
        var canonicalDetail = CanonicalizeJson(detailJson);
        // Fields are joined with '|' and not escaped, so the signer must build exactly this
        // layout. Example: "<guid>|op|{"a":1}|true|false|1700000000".
        var payload = string.Create(CultureInfo.InvariantCulture,
            $"{challengeId:D}|{operation}|{canonicalDetail}|{(approved ? "true" : "false")}|{(biometricUsed ? "true" : "false")}|{timestampUnixSeconds}");
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>Canonicaliza el JSON ordenando keys alfabéticamente (todos los niveles) y eliminando whitespace.
    /// Si el JSON está mal formateado, lo devuelve tal cual (mejor pasar mal formato y dejar
    /// que la lógica de negocio rebote).</summary>
    public static string CanonicalizeJson(string json)
    {
        // Empty and whitespace both become "{}", so those inputs sign the same as an empty object.
        if (string.IsNullOrWhiteSpace(json)) return "{}";
        try
        {
            using var doc = JsonDocument.Parse(json);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            {
                WriteCanonical(writer, doc.RootElement);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException) { return json; }
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal sorting compares by UTF-16 code units, so "B" comes before "a"; the
                // phone must sort the same way.
                foreach (var prop in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(prop.Name);
                    WriteCanonical(writer, prop.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // Strings are re-escaped by Utf8JsonWriter's default encoder, which escapes
                // non-ASCII and HTML characters, so the signer must escape the same way.
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers keep their raw text, so 1.0 and 1 stay different and are not normalized.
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
            default:
                writer.WriteNullValue();
                break;
        }
    }
}
