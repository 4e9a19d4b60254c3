using Garbebex.Domain.DataSource;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Reader de cara: produce el <see cref="PreliquidacionData"/> que consume el motor de
/// liquidación a partir del orquestador.
/// Para la empresa+período: lista ventas/compras usando la mejor fuente disponible.
/// </summary>
public sealed class OrchestratorPreliquidacionReader : IPreliquidacionDataReader
{
    private readonly DataSourceOrchestrator _orchestrator;

    /// <summary>
    /// Constructor del reader sobre el orquestador de fuentes.
    /// </summary>
    public OrchestratorPreliquidacionReader(
        DataSourceOrchestrator orchestrator)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
    }

    /// <inheritdoc />
    public async Task<PreliquidacionData> LeerAsync(Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        // PreliquidacionData corresponde a un ÚNICO período (el mes): se consulta el rango
        // completo de ese mes, del día 1 al último día.
        var mesInicio = new DateOnly(periodo.Year, periodo.Month, 1);
        // The range covers the whole month no matter which day is given; e.g. 2024-02-17 →
        // 2024-02-01..2024-02-29, because AddMonths(1).AddDays(-1) handles month length and leap
        // years.
        var rango = new PeriodoRange(mesInicio, mesInicio.AddMonths(1).AddDays(-1));

        DataSourceResult res = await _orchestrator.FetchBestAsync(empresaId, rango, ct).ConfigureAwait(false);
        // Vouchers that are neither a sale nor a purchase are dropped and do not reach the
        // pre-settlement.
        var ventas = res.Comprobantes.Where(c => c.TipoOperacion == TipoOperacion.Venta).ToList();
        var compras = res.Comprobantes.Where(c => c.TipoOperacion == TipoOperacion.Compra).ToList();

        return new PreliquidacionData(
            compras,
            ventas,
            PreliquidacionData.FuenteToString(res.Fuente),
            res.DesdeFallback);
    }
}
