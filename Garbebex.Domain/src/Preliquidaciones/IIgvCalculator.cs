namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Calculador IGV primitivo. Computa IGV Ventas, IGV Compras, saldo a pagar/favor y base imponible
/// por mes fiscal desde comprobantes deduplicados (<see cref="DataSource.IPreliquidacionDataReader"/>).
/// Read-only — no persiste, no publica eventos. Consumido por <see cref="IPreliquidacionService"/>.
///
/// Calcula desde facturas deduplicadas.
/// </summary>
public interface IIgvCalculator
{
    /// <summary>
    /// Same inputs give the same result, because nothing is persisted or published. The periodo
    /// names the fiscal month.
    /// </summary>
    Task<IgvCalculationResult> CalcularAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);
}
