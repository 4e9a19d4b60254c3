using System.Text;
using System.Text.Json;
using System.Linq;

namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Canonicalización determinística de un manifiesto JSON para su firma. El manifiesto
/// canonicalizado — sin el campo <c>signature</c> en la raíz y con objetos serializados en
/// orden ordinal de keys, sin whitespace — produce siempre los mismos bytes.
/// </summary>
public static class RulesManifestCanonicalizer
{
    /// <summary>Nombre del campo que se excluye de la canonicalización (firma del propio manifiesto).</summary>
    public const string SignatureFieldName = "signature";

    /// <summary>
    /// Canonicaliza el manifiesto: devuelve los bytes JSON composición estable. Re-firmar el
    /// mismo JSON siempre produce los mismos bytes; el campo <c>signature</c> se excluye solo
    /// en el objeto raíz.
    /// </summary>
    public static byte[] CanonicalizeToBytes(string manifestJson)
    {
        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            throw new ArgumentException("El manifiesto JSON está vacío.", nameof(manifestJson));
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(manifestJson);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"El manifiesto no es JSON válido: {ex.Message}", nameof(manifestJson), ex);
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("La raíz del manifiesto debe ser un objeto JSON.", nameof(manifestJson));
            }

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = false,
                SkipValidation = false
            }))
            {
                WriteCanonicalObject(document.RootElement, writer, isRoot: true);
            }

            return stream.ToArray();
        }
    }

    /// <summary>
    /// Keys are sorted ordinally, by UTF-16 code unit, so "B" sorts before "a" regardless of
    /// culture.
    /// </summary>
    private static void WriteCanonicalObject(JsonElement element, Utf8JsonWriter writer, bool isRoot)
    {
        writer.WriteStartObject();

        var properties = element.EnumerateObject().ToList();
        properties.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        foreach (var property in properties)
        {
            // Only the root "signature" is dropped. A nested property with the same name is kept
            // and signed.
            if (isRoot && string.Equals(property.Name, SignatureFieldName, StringComparison.Ordinal))
            {
                continue;
            }

            writer.WritePropertyName(property.Name);
            // Array order is preserved, since only object keys are reordered.
            WriteCanonicalValue(property.Value, writer);
        }

        writer.WriteEndObject();
    }

    private static void WriteCanonicalValue(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteCanonicalObject(element, writer, isRoot: false);
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteCanonicalValue(item, writer);
                }

                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are emitted verbatim. 1.0 and 1 therefore canonicalize differently, and
                // re-signing must keep the numeral text unchanged.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: true);
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                writer.WriteBooleanValue(element.GetBoolean());
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw new ArgumentException(
                    $"Valor JSON con ValueKind inesperado: {element.ValueKind}.");
        }
    }

    /// <summary>
    /// Conveniencia: bytes canonicalizados como string UTF-8 sin BOM.
    /// </summary>
    public static string CanonicalizeToString(string manifestJson) =>
        Utf8NoBom.GetString(CanonicalizeToBytes(manifestJson));

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
