using System.Text.Json.Serialization;

namespace Garbebex.Infrastructure.Cce;

// Job de import CCE que se encola en `garbebex:cce:jobs` (nombres JSON en snake_case,
// como CceImportResultMessage). Fechas en yyyy-MM-dd.
public sealed record CceImportJob
{
    [JsonPropertyName("job_id")]
    public string JobId { get; init; } = string.Empty;
    [JsonPropertyName("empresa_id")]
    public string EmpresaId { get; init; } = string.Empty;
    [JsonPropertyName("periodo_inicio")]
    public string PeriodoInicio { get; init; } = string.Empty;
    [JsonPropertyName("periodo_fin")]
    public string PeriodoFin { get; init; } = string.Empty;
}
