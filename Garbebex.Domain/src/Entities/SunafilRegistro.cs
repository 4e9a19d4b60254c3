namespace Garbebex.Domain.Entities;

/// <summary>
/// Snapshot del TREG (estado en RUC) o Infracciones leído de la portal SUNAT
/// (X-SUNAT-1), scrapeado para detectar cambios de estado.
/// </summary>
public sealed class SunafilRegistro
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    /// <summary>"TREG" o "INFRACCIONES".</summary>
    public string TipoRegistro { get; init; } = string.Empty;

    /// <summary>Estado del TREG (ACTIVO/INACTIVO/...) o infracciones detectadas.</summary>
    public string Estado { get; set; } = string.Empty;

    /// <summary>
    /// Null when the portal shows no update date.
    /// </summary>
    public DateTimeOffset? UltimaActualizacion { get; set; }

    /// <summary>
    /// Settable here, unlike in SunatNotification, since the same row carries the latest scrape's
    /// hash.
    /// </summary>
    public byte[] RawHtmlSha256 { get; set; } = [];

    /// <summary>Última vez que se scrapeó contra el portal.</summary>
    public DateTimeOffset DetectedAt { get; set; }

    /// <summary>Periodo tributario aplicable (TREG suele ser por año fiscal).</summary>
    public string? PerTributario { get; init; }
}
