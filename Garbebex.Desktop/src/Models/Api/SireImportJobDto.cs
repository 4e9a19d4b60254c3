/*
 * Holds one enqueued import job. Each field is nullable, so a key missing from the JSON becomes
 * null instead of causing an error.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireImportJobDto
{
    [JsonPropertyName("job_id")]
    public Guid? JobId { get; init; }

    [JsonPropertyName("libro")]
    public string? Libro { get; init; }

    [JsonPropertyName("periodo")]
    public string? Periodo { get; init; }
}
