using System.Text.Json.Serialization;

namespace Garbebex.Infrastructure.Cce;

// DTO del mensaje de progreso que publica el scraper durante un job de
// import CCE (nombres JSON en snake_case).
public sealed record CceProgressMessage
{
    /// <summary>
    /// Only Version is required; a message lacking job_id or estado still deserializes, with empty
    /// strings in those fields.
    /// </summary>
    [JsonPropertyName("version")]
    public required int Version { get; init; }
    [JsonPropertyName("job_id")]
    public string JobId { get; init; } = string.Empty;
    [JsonPropertyName("empresa_id")]
    public string EmpresaId { get; init; } = string.Empty;
    [JsonPropertyName("estado")]
    public string Estado { get; init; } = string.Empty;
    [JsonPropertyName("ticket_id")]
    public string? TicketId { get; init; }
    [JsonPropertyName("detail_note")]
    public string? DetailNote { get; init; }
}
