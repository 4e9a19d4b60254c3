using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Mensaje recibido por SSE desde el endpoint /events del backend.
/// </summary>
public sealed record ArchivoSseMessage
{
    /// <summary>"session_ready" (initial) o "new_document" (notificación CCE nueva).</summary>
    [JsonPropertyName("type")] public string? Type { get; init; }

    /// <summary>Solo en type=new_document — discriminador ComprobanteConSello/RespuestaSri/MensajeSri.</summary>
    [JsonPropertyName("kind")] public string? Kind { get; init; }

    /// <summary>Solo en type=new_document — UUID del XmlDocument insertado.</summary>
    [JsonPropertyName("xmlDocumentId")] public Guid? XmlDocumentId { get; init; }

    /// <summary>Solo en type=new_document — UUID del SyncJob que lo procesó.</summary>
    [JsonPropertyName("jobId")] public Guid? JobId { get; init; }

    /// <summary>Solo en type=new_document — estado del SyncJob en ese momento.</summary>
    [JsonPropertyName("estado")] public string? Estado { get; init; }

    /// <summary>Timestamp UTC del evento.</summary>
    [JsonPropertyName("timestamp")] public DateTimeOffset At { get; init; }

    /// <summary>
    /// JSON crudo de la línea "data: ..." del SSE. Lo exponemos por si el
    /// consumidor quiere inspeccionar campos no tipados.
    /// </summary>
    public string RawJson { get; init; } = string.Empty;
}
