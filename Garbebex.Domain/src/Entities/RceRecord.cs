/*
 * One parsed line of an import, tied to it through ImportId and keeping its source text in
 * RawLine; almost every property is init-only.
 */
namespace Garbebex.Domain.Entities;

public sealed class RceRecord
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public Guid ImportId { get; init; }

    public string PerTributario { get; init; } = string.Empty;

    public string NumeroComprobante { get; init; } = string.Empty;

    public DateOnly FechaEmision { get; init; }

    public string RucEmisor { get; init; } = string.Empty;

    /// <summary>
    /// One of only two settable members, alongside ExcluidoCredito, so these two can change after
    /// the record is created.
    /// </summary>
    public string? RazonSocialEmisor { get; set; }

    public string TipoComprobante { get; init; } = string.Empty;

    public string Moneda { get; init; } = string.Empty;

    public decimal? TipoCambio { get; init; }

    /// <summary>
    /// Amount fields are nullable decimals, so a missing value stays null rather than becoming
    /// zero.
    /// </summary>
    public decimal? BaseImponibleGravada { get; init; }

    public decimal? Igv { get; init; }

    public decimal? IgvDgng { get; init; }

    public decimal? IgvDng { get; init; }

    public decimal? Isc { get; init; }

    public decimal? Total { get; init; }

    /// <summary>Discriminador: Destino-22 = 0, no acredita IGV (clasifica a inafecto).</summary>
    public bool ExcluidoCredito { get; set; }

    public DateTimeOffset CreatedAt { get; init; }

    public string RawLine { get; init; } = string.Empty;
}
