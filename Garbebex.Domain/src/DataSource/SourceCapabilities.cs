/*
 * Describes what a data source can supply, whether it is up, and which months to query against it.
 * PeriodoRange turns a date range into one yyyyMM string per calendar month, counting both ends.
 */
namespace Garbebex.Domain.DataSource;

public sealed record SourceCapabilities(bool Compras, bool Ventas)
{
    public static readonly SourceCapabilities ComprasYVentas = new(true, true);
}

public sealed record SourceHealth(bool IsHealthy, string Estado, string? Detalle = null)
{
    public static SourceHealth Sana(string estado = "OK") => new(true, estado);

    public static SourceHealth Caida(string estado, string? detalle = null) => new(false, estado, detalle);
}

/// <summary>Rango de periodos a consultar contra una fuente.</summary>
public sealed record PeriodoRange(DateOnly Desde, DateOnly Hasta)
{
    public static PeriodoRange Mes(int año, int mes)
    {
        // Both ends sit on day 1 of the month, so the range covers exactly one month.
        var d = new DateOnly(año, mes, 1);
        return new PeriodoRange(d, d);
    }

    public IEnumerable<string> PeriodosYyyymm()
    {
        // Days are dropped so the loop compares month starts. A Jan 31 to Mar 5 range yields three
        // strings, and Desde later than Hasta yields none.
        var cur = new DateOnly(Desde.Year, Desde.Month, 1);
        var fin = new DateOnly(Hasta.Year, Hasta.Month, 1);
        while (cur <= fin)
        {
            yield return cur.ToString("yyyyMM");
            cur = cur.AddMonths(1);
        }
    }
}
