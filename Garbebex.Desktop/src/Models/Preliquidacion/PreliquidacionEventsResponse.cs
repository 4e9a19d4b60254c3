/*
 * Maps the JSON response that lists a company's events for a period into records, with one name
 * per property set by JsonPropertyName. Each event carries its previous and current hash. Two
 * computed properties shorten the hash and relabel the type for display.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Preliquidacion;

/// <summary>Respuesta del GET /preliquidacion/{empresaId}/{periodo}/events.</summary>
public sealed record PreliquidacionEventsResponse
{
    [JsonPropertyName("empresa_id")]
    public Guid EmpresaId { get; init; }

    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;

    /// <summary>
    /// If "events" is absent, the list keeps its empty default instead of being null.
    /// </summary>
    [JsonPropertyName("events")]
    public List<PreliquidacionEventDto> Events { get; init; } = [];
}

/// <summary>
/// Un evento inmutable de la cadena hash de la preliquidación.
/// </summary>
public sealed record PreliquidacionEventDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>
    /// Values other than the three known types pass through TipoLabel unchanged.
    /// </summary>
    [JsonPropertyName("eventType")]
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// Keys mix snake_case and camelCase, so each name is pinned here rather than left to a naming
    /// policy.
    /// </summary>
    [JsonPropertyName("prev_hash")]
    public string PrevHash { get; init; } = string.Empty;

    [JsonPropertyName("curr_hash")]
    public string CurrHash { get; init; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Nullable, so events with no creator still deserialize.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public Guid? CreatedBy { get; init; }

    /// <summary>Primeros 12 caracteres de curr_hash + "…" para display.</summary>
    public string CurrHashCorto =>
        CurrHash.Length < 12 ? CurrHash : CurrHash[..12] + "…";

    /// <summary>Etiqueta legible del tipo de evento.</summary>
    public string TipoLabel => EventType switch
    {
        "CALCULADA"   => "Calculada",
        "RECALCULADA" => "Recalculada",
        "INVALIDADA"  => "Invalidada",
        _             => EventType,
    };
}
