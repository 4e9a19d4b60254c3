/*
 * One parsed line of an import tied to ImportId, with its source text in RawLine; unlike RceRecord
 * it has three separate base amounts and a nullable RucCliente.
 */
namespace Garbebex.Domain.Entities;

public sealed class RvieRecord
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public Guid ImportId { get; init; }

    public string PerTributario { get; init; } = string.Empty;

    public string NumeroComprobante { get; init; } = string.Empty;

    public DateOnly FechaEmision { get; init; }

    public string TipoComprobante { get; init; } = string.Empty;

    public string? RucCliente { get; init; }

    /// <summary>
    /// The only settable member, so it can be filled in after creation while everything else is
    /// fixed at init.
    /// </summary>
    public string? RazonSocialCliente { get; set; }

    public string Moneda { get; init; } = string.Empty;

    public decimal? TipoCambio { get; init; }

    public decimal? BaseImponibleGravada { get; init; }

    public decimal? BaseImponibleExonerada { get; init; }

    public decimal? BaseImponibleInafecta { get; init; }

    public decimal? Igv { get; init; }

    public decimal? Total { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public string RawLine { get; init; } = string.Empty;
}
