/*
 * Data holder for one labeled line per company and period, carrying four decimal figures; nothing
 * here ties Diferencia to the others, so whoever sets them must keep them consistent.
 */
namespace Garbebex.Domain.Entities;

public sealed class PreliquidacionCasilla
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public DateOnly Periodo { get; init; }

    public string Seccion { get; set; } = string.Empty;

    public string Casilla { get; set; } = string.Empty;

    public string Etiqueta { get; set; } = string.Empty;

    public decimal Registro { get; set; }

    public decimal Propuesta { get; set; }

    public decimal Declarado { get; set; }

    public decimal Diferencia { get; set; }

    public string? NumDdjj { get; set; }

    public DateTimeOffset CapturadaAt { get; set; }
}
