namespace Garbebex.Domain.Entities;

/// <summary>
/// Log de cada vez que se importó un ZIP descargado del CCE.
/// Cierra M3.1.4.
/// </summary>
public sealed class CceImportLog
{
    /// <summary>
    /// The ZIP total is fixed at creation. The valid and rejected XML counts are settable so they
    /// can be filled in as parsing proceeds.
    /// </summary>
    public Guid Id { get; init; }
    public Guid EmpresaId { get; init; }
    public Guid CceJobId { get; init; }

    /// <summary>Total ZIPs descargados (cada ZIP contiene N XMLs).</summary>
    public int TotalZipsDescargados { get; init; }

    /// <summary>Total XMLs parseados exitosamente.</summary>
    public int TotalXmlsValidos { get; set; }

    /// <summary>XMLs que fallaron XSD/parseo.</summary>
    public int TotalXmlsRechazados { get; set; }

    public DateTimeOffset ImportedAt { get; init; }
    public Guid? ImportedBy { get; init; }
}
