/*
 * Maps one record row from a list response. Almost every field is nullable, and two ignored
 * properties choose whichever party is present.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireListItemDto
{
    [JsonPropertyName("id")]
    public Guid? Id { get; init; }

    [JsonPropertyName("numeroComprobante")]
    public string? NumeroComprobante { get; init; }

    [JsonPropertyName("fechaEmision")]
    public string? FechaEmision { get; init; }

    [JsonPropertyName("rucEmisor")]
    public string? RucEmisor { get; init; }

    [JsonPropertyName("razonSocialEmisor")]
    public string? RazonSocialEmisor { get; init; }

    [JsonPropertyName("rucCliente")]
    public string? RucCliente { get; init; }

    [JsonPropertyName("razonSocialCliente")]
    public string? RazonSocialCliente { get; init; }

    [JsonPropertyName("tipoComprobante")]
    public string? TipoComprobante { get; init; }

    [JsonPropertyName("moneda")]
    public string? Moneda { get; init; }

    /// <summary>
    /// Nullable decimals keep a missing amount distinct from a real zero.
    /// </summary>
    [JsonPropertyName("igv")]
    public decimal? Igv { get; init; }

    [JsonPropertyName("total")]
    public decimal? Total { get; init; }

    /// <summary>
    /// Non-nullable, so a missing key reads as false.
    /// </summary>
    [JsonPropertyName("excluidoCredito")]
    public bool ExcluidoCredito { get; init; }

    /// <summary>
    /// The issuer takes priority: RucEmisor "A" with RucCliente "B" gives "A". The result is null
    /// only when both are null. An empty RucEmisor still wins, because ?? checks only for null.
    /// </summary>
    [JsonIgnore]
    public string? RucCounterparty => RucEmisor ?? RucCliente;

    /// <summary>
    /// Uses the same issuer-first choice as RucCounterparty, but each name field is checked
    /// separately.
    /// </summary>
    [JsonIgnore]
    public string? RazonSocialCounterparty => RazonSocialEmisor ?? RazonSocialCliente;
}
