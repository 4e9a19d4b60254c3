/*
 * Maps the JSON result message for a scraper import job onto snake_case names through
 * System.Text.Json attributes. Only version is a required member when deserializing; every other
 * field falls back to an empty string, null or zero when absent.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Infrastructure.Cce;

// DTO del mensaje de resultado que publica el scraper al terminar un job de
// import CCE (nombres JSON en snake_case).
public sealed record CceImportResultMessage
{
    [JsonPropertyName("version")]
    public required int Version { get; init; }
    [JsonPropertyName("job_id")]
    public string JobId { get; init; } = string.Empty;
    [JsonPropertyName("empresa_id")]
    public string EmpresaId { get; init; } = string.Empty;
    [JsonPropertyName("periodo_inicio")]
    public string PeriodoInicio { get; init; } = string.Empty;
    [JsonPropertyName("periodo_fin")]
    public string PeriodoFin { get; init; } = string.Empty;
    /// <summary>
    /// A message that omits status deserializes as FAILED rather than with an empty status.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "FAILED";
    [JsonPropertyName("ticket_id")]
    public string? TicketId { get; init; }
    [JsonPropertyName("zip_staging_path")]
    public string? ZipStagingPath { get; init; }
    /// <summary>
    /// ZipSizeBytes and EstimatedRows are non-nullable, so an absent value reads as 0.
    /// </summary>
    [JsonPropertyName("zip_size_bytes")]
    public long ZipSizeBytes { get; init; }
    [JsonPropertyName("zip_sha256")]
    public string? ZipSha256 { get; init; }
    [JsonPropertyName("estimated_rows")]
    public int EstimatedRows { get; init; }
    [JsonPropertyName("fail_reason")]
    public string? FailReason { get; init; }
    [JsonPropertyName("scraper_version")]
    public string? ScraperVersion { get; init; }
}
