using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireListItemDto
{
    /// <summary>
    /// Nullable, so an item without an id deserializes with Id left null.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid? Id { get; init; }

    [JsonPropertyName("numero_comprobante")]
    public string? NumeroComprobante { get; init; }

    [JsonPropertyName("fecha_emision")]
    public string? FechaEmision { get; init; }

    [JsonPropertyName("ruc_emisor")]
    public string? RucEmisor { get; init; }

    [JsonPropertyName("razon_social_emisor")]
    public string? RazonSocialEmisor { get; init; }

    [JsonPropertyName("ruc_cliente")]
    public string? RucCliente { get; init; }

    [JsonPropertyName("razon_social_cliente")]
    public string? RazonSocialCliente { get; init; }

    [JsonPropertyName("tipo_comprobante")]
    public string? TipoComprobante { get; init; }

    [JsonPropertyName("moneda")]
    public string? Moneda { get; init; }

    [JsonPropertyName("igv")]
    public decimal? Igv { get; init; }

    [JsonPropertyName("total")]
    public decimal? Total { get; init; }

    /// <summary>
    /// Not nullable, so a missing field reads as false.
    /// </summary>
    [JsonPropertyName("excluido_credito")]
    public bool ExcluidoCredito { get; init; }

    /// <summary>
    /// Prefers the issuer's RUC and falls back to the customer's. It is null only when both are
    /// null. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string? RucCounterparty => RucEmisor ?? RucCliente;

    /// <summary>
    /// Same fallback order as RucCounterparty, so both display fields come from the same party
    /// whenever that party's name is present.
    /// </summary>
    [JsonIgnore]
    public string? RazonSocialCounterparty => RazonSocialEmisor ?? RazonSocialCliente;
}
