using Garbebex.Domain.DataSource;
using Garbebex.Infrastructure.Persistence;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Implementación de <see cref="IPreliquidacionDataReader"/>: lee los comprobantes
/// SUNAT del período vía <see cref="SunatDirectaDataSource"/> y devuelve por separado
/// las compras (<see cref="TipoOperacion.Compra"/>) y las ventas
/// (<see cref="TipoOperacion.Venta"/>).
/// </summary>
public sealed class TablasDirectoPreliquidacionReader : IPreliquidacionDataReader
{
    private readonly SunatDirectaDataSource _source;

    public TablasDirectoPreliquidacionReader(GarbebexDbContext db)
    {
        _source = new SunatDirectaDataSource(db);
    }

    public async Task<PreliquidacionData> LeerAsync(Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        // Any day of the month works as input: it is normalized to day 1, so the range always
        // covers the whole calendar month.
        var mesInicio = new DateOnly(periodo.Year, periodo.Month, 1);
        // The end is the month's last day, inclusive: for 2024-02 the range is 2024-02-01 to
        // 2024-02-29.
        var rango = new PeriodoRange(mesInicio, mesInicio.AddMonths(1).AddDays(-1));

        var todos = await _source.FetchAsync(empresaId, rango, ct).ConfigureAwait(false);

        // Receipts with any other TipoOperacion are left out of both lists.
        var directa = todos
            .Where(c => c.TipoOperacion == TipoOperacion.Compra)
            .ToList();
        var rxH = todos
            .Where(c => c.TipoOperacion == TipoOperacion.Venta)
            .ToList();

        return new PreliquidacionData(directa, rxH, Fuente: "SIRE", DesdeFallback: false);
    }
}
