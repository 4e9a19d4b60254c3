/*
 * Plain data holder for one calculation per company and period: decimal amounts, text defaults and
 * who computed it, with no logic of its own.
 */
namespace Garbebex.Domain.Entities;

public sealed class Preliquidacion
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public DateOnly Periodo { get; init; }

    public decimal IgvCompras { get; set; }

    public decimal IgvVentas { get; set; }

    public decimal CreditoFiscal { get; set; }

    public decimal RentaPagoACuenta { get; set; }

    public decimal? CoeficienteRenta { get; set; }

    public string RegimenRenta { get; set; } = "PORCENTAJE_FIJO";

    /// <summary>Versión de Garbebex.Rules usada al calcular (hash-chain inmutable).</summary>
    public string? RulesVersionUsed { get; set; }

    public string Fuente { get; set; } = "SIRE";

    /// <summary>
    /// Starts as "[]", an empty JSON array, so readers never see null.
    /// </summary>
    public string Observaciones { get; set; } = "[]";

    public DateTimeOffset CalculadaAt { get; set; }

    public Guid? CalculadaBy { get; set; }
}
