namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Calculador Renta anual estimada por régimen. Computa cuota estimada anual según régimen seleccionado
/// (GENERAL, RMT, RER, NRUS). Read-only — no persiste, no publica eventos. Consumido por
/// orchestrador (publica <c>PreliquidacionCalculadaEvent</c> con tipo RENTA al calcular).
///
/// TasaDefinition via IRulesEngine (operador edita JSON sin recompilar).
/// </summary>
public interface IRentaCalculator
{
    /// <summary>
    /// Read-only, like the IGV calculator. Rates come from IRulesEngine, so a rule change can alter
    /// the result without any code change.
    /// </summary>
    Task<RentaCalculationResult> CalcularAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);
}
