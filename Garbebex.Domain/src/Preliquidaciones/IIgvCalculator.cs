namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Calculador IGV primitivo. Computa IGV Ventas, IGV Compras, saldo a pagar/favor y base imponible
/// por mes fiscal desde comprobantes deduplicados (<see cref="DataSource.IPreliquidacionDataReader"/> STORY-0025).
/// Read-only — no persiste, no publica eventos. Consumido por <see cref="IPreliquidacionService"/>.
///
/// Mandate de STORY-0026 AC-1: calcula desde facturas deduplicadas (STORY-0025 feeds).
/// </summary>
public interface IIgvCalculator
{
    /// <summary>
    /// Same inputs give the same result, because nothing is persisted or published. The periodo
    /// names the fiscal month.
    /// </summary>
    Task<IgvCalculationResult> CalcularAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);
}
