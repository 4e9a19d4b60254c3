/*
 * Describes a CCE download job as reported by the backend, bound from JSON, and sorts its Estado
 * string into active, completed or failed.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Archivo;

/// <summary>
/// Estado reportado por el backend para un job del CCE.
/// </summary>
public sealed record CceJobProgress(
    [property: JsonPropertyName("job_id")] Guid JobId,
    [property: JsonPropertyName("empresa_id")] Guid EmpresaId,
    [property: JsonPropertyName("periodo_inicio")] string PeriodoInicio,
    [property: JsonPropertyName("periodo_fin")] string PeriodoFin,
    [property: JsonPropertyName("estado")] string Estado,
    [property: JsonPropertyName("fail_count")] int FailCount,
    [property: JsonPropertyName("last_error")] string LastError,
    [property: JsonPropertyName("comprobantes_descargados")]
        int ComprobantesDescargados,
    [property: JsonPropertyName("ticket_id")] string TicketId,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Only these six states count as active; COMPLETED, any FAILED value or an unrecognised string
    /// gives false.
    /// </summary>
    public bool IsActive => Estado is "QUEUED" or "LOGIN_OK" or "PAGING"
        or "TICKET_REQUESTED" or "TICKET_READY" or "DOWNLOAD_READY";

    public bool IsCompleted => Estado == "COMPLETED";

    /// <summary>
    /// Any estado beginning with FAILED counts, so a value such as FAILED_LOGIN would match. The
    /// comparison is ordinal and case-sensitive, so "failed" would not.
    /// </summary>
    public bool IsFailed => Estado.StartsWith(
        "FAILED", StringComparison.Ordinal);
}
