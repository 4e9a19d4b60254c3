namespace Garbebex.Domain.DataSource;

/// <summary>
/// Comprobante normalizado independiente de la fuente (SIRE XLSX / CCE XLS /
/// memoria SqlxCmp).
/// </summary>
public sealed record ComprobanteEstandar
{
    /// <summary>"01", "03", "07", "08". Vacío cuando la fuente no reporta tipo.</summary>
    public string TipoComprobante { get; init; } = string.Empty;

    public string Serie { get; init; } = string.Empty;

    public string Numero { get; init; } = string.Empty;

    /// <summary>
    /// Default is DateOnly.MinValue when a source leaves the issue date unset.
    /// </summary>
    public DateOnly FechaEmision { get; init; }

    public string RucEmisor { get; init; } = string.Empty;

    /// <summary>Razón social del emisor, directa de la fuente cuando exista.</summary>
    public string? RazonSocialEmisor { get; init; }

    public string RucReceptor { get; init; } = string.Empty;

    /// <summary>"PEN" o "USD". Default "PEN".</summary>
    public string Moneda { get; init; } = "PEN";

    /// <summary>Total factura con decimales (NO Math.Round).</summary>
    public decimal MontoTotal { get; init; }

    /// <summary>ImpuestoTotal cuando la fuente lo trae en XML o SIRE.</summary>
    public decimal? Igv { get; init; }

    public TipoOperacion TipoOperacion { get; init; }

    /// <summary>
    /// Tax bases are nullable so a source that does not report one stays distinct from a reported
    /// zero.
    /// </summary>
    public decimal? BaseGravada { get; init; }

    public decimal? BaseExonerada { get; init; }

    public decimal? BaseInafecta { get; init; }

    public decimal? IgvDgng { get; init; }

    public decimal? IgvDng { get; init; }

    /// <summary>Comprobante excluido de crédito fiscal.</summary>
    public bool ExcluidoCredito { get; init; }

    /// <summary>
    /// Left unset, this takes the first member of Fuente, so sources should set it explicitly.
    /// </summary>
    public Fuente Fuente { get; init; }

    /// <summary>
    /// New vouchers start pending SUNAT validation unless the source sets another state.
    /// </summary>
    public ValidationStatus ValidationStatus { get; init; } = ValidationStatus.PendienteSunat;

    /// <summary>"SERIE-NUMERO" cuando hay serie; si no, solo el número.</summary>
    public string SerieNumero => string.IsNullOrEmpty(Serie) ? Numero : $"{Serie}-{Numero}";
}
