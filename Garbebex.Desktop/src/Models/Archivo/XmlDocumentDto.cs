/*
 * Maps one Archivo document from the service's snake_case JSON and adds computed display values.
 * Missing keys leave the defaults set here, and the computed properties have no setters, so
 * deserialization skips them.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Archivo;

/// <summary>
/// Represents an XML document returned by the Archivo API.
/// </summary>
public sealed record XmlDocumentDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("tipo_comprobante")]
    public string TipoComprobante { get; init; } = string.Empty;

    [JsonPropertyName("serie")]
    public string Serie { get; init; } = string.Empty;

    [JsonPropertyName("numero")]
    public int Numero { get; init; }

    /// <summary>
    /// Kept as received text; nothing here parses it.
    /// </summary>
    [JsonPropertyName("fecha_emision")]
    public string FechaEmision { get; init; } = string.Empty;

    [JsonPropertyName("ruc_emisor")]
    public string RucEmisor { get; init; } = string.Empty;

    [JsonPropertyName("razon_social_emisor")]
    public string? RazonSocialEmisor { get; init; }

    [JsonPropertyName("ruc_receptor")]
    public string? RucReceptor { get; init; }

    [JsonPropertyName("documento_receptor")]
    public string? DocumentoReceptor { get; init; }

    /// <summary>
    /// Applies only when the JSON lacks this key.
    /// </summary>
    [JsonPropertyName("moneda")]
    public string Moneda { get; init; } = "PEN";

    [JsonPropertyName("monto_total")]
    public decimal MontoTotal { get; init; }

    [JsonPropertyName("has_cdr")]
    public bool HasCdr { get; init; }

    [JsonPropertyName("fuente")]
    public string Fuente { get; init; } = "CCE";

    [JsonPropertyName("ingested_at")]
    public DateTimeOffset IngestedAt { get; init; }

    /// <summary>
    /// A reply without this key therefore counts as valid in IsValid.
    /// </summary>
    [JsonPropertyName("signature_status")]
    public string SignatureStatus { get; init; } = "VALID";

    [JsonPropertyName("rank")]
    public float? Rank { get; init; }

    [JsonPropertyName("snippet")]
    public string? Snippet { get; init; }

    /// <summary>
    /// No padding is applied: Serie "F001" with Numero 25 gives "F001-25".
    /// </summary>
    public string SerieNumero => $"{Serie}-{Numero}";

    /// <summary>
    /// Unlisted codes pass through unchanged, so "09" displays as "09".
    /// </summary>
    public string TipoLabel => TipoComprobante switch
    {
        "01" => "Factura",
        "03" => "Boleta",
        "07" => "Nota Crédito",
        "08" => "Nota Débito",
        _    => TipoComprobante
    };

    /// <summary>
    /// Ordinal, case-sensitive comparison: "valid" yields false.
    /// </summary>
    public bool IsValid => SignatureStatus == "VALID";
}
