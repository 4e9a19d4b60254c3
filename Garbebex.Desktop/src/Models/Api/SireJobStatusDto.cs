/*
 * Describes the status of one import job, including its process state, ticket and failure
 * tracking.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireJobStatusDto
{
    /// <summary>
    /// A non-nullable Guid, so a missing "id" becomes Guid.Empty.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>
    /// These strings default to empty, so a missing key gives empty text, but an explicit JSON null
    /// still stores null.
    /// </summary>
    [JsonPropertyName("cod_libro")]
    public string CodLibro { get; init; } = string.Empty;

    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;

    [JsonPropertyName("cod_estado_proceso")]
    public string CodEstadoProceso { get; init; } = string.Empty;

    [JsonPropertyName("des_estado_proceso")]
    public string? DesEstadoProceso { get; init; }

    [JsonPropertyName("num_ticket")]
    public string? NumTicket { get; init; }

    /// <summary>
    /// Defaults to 0 when the key is absent. A JSON null here cannot map to int and fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("fail_count")]
    public int FailCount { get; init; }

    [JsonPropertyName("last_fail_reason")]
    public string? LastFailReason { get; init; }
}
