namespace Garbebex.Domain.Entities;

/// <summary>
/// Notificación DT oficial detectada desde Casilla SUNAT. UNA EMPRESA POR FILA — la
/// casilla es por RUC; nunca se agregan notificaciones de otros RUCs.
/// </summary>
public sealed class SunatNotification
{
    public Guid Id { get; init; }

    /// <summary>
    /// Init-only, keeping each notification tied to the one RUC whose casilla produced it.
    /// </summary>
    public Guid EmpresaId { get; init; }

    /// <summary>Número asignado por SUNAT (ej. 2026-155678).</summary>
    public string NumeroNotif { get; init; } = string.Empty;

    /// <summary>
    /// Issue date from the portal; DetectedAt is when Garbebex found it, and the two may differ.
    /// </summary>
    public DateTimeOffset FechaEmision { get; init; }

    /// <summary>"REQUERIMIENTO" / "FISCALIZACION" / "RESOLUCION_MULTA" / etc. Free text del portal.</summary>
    public string Tipo { get; init; } = string.Empty;

    public string Asunto { get; init; } = string.Empty;

    /// <summary>
    /// Optional, unlike Asunto, which is always present as text.
    /// </summary>
    public string? Descripcion { get; init; }

    /// <summary>URL del PDF en el portal. Solo se descarga a BLOB cuando se necesita.</summary>
    public string? PdfUrl { get; init; }

    /// <summary>BLOB cifrado del PDF descargado (NULL = todavía no se va por el PDF).</summary>
    public Guid? PdfBlobId { get; set; }

    /// <summary>Hash del HTML scrapeado para detectar cambios. SHA-256.</summary>
    public byte[] RawHtmlSha256 { get; init; } = [];

    /// <summary>Cuando se detectó la notificación en el portal.</summary>
    public DateTimeOffset DetectedAt { get; init; }

    /// <summary>Cuando el usuario la abrió en Garbebex (la marca leída local).</summary>
    public DateTimeOffset? ReadAt { get; set; }

    /// <summary>Plazo de respuesta SUNAT extraído del PDF (coercitivas multa). NULL si no aplica.</summary>
    public DateTimeOffset? DeadlineAt { get; init; }
}
