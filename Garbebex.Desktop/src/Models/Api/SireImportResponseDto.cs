/*
 * Wraps the jobs that were enqueued. Enqueued has no initializer, so it stays null when the key is
 * absent.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireImportResponseDto
{
    [JsonPropertyName("enqueued")]
    public SireImportJobDto[] Enqueued { get; init; }
}
