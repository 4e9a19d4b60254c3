namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Resultado del calculo mensual del Impuesto a la Renta (pago a cuenta).
/// </summary>
public sealed record RentaCalculationResult(
    decimal IngresosMes,
    string RegimenAplicado,
    decimal? CoeficienteUsado,
    decimal PagoACuenta,
    decimal UitVigente,
    IReadOnlyList<Observacion> Observaciones,
    string RulesVersionUsed);
