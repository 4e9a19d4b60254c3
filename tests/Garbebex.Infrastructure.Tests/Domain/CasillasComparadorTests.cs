/*
 * Checks CasillasComparador. It sets the calculated IGV for sales and purchases beside the SUNAT
 * boxes, lists one concept per box and raises an observation code for each mismatch.
 */
using Garbebex.Domain.Preliquidaciones;

namespace Garbebex.Infrastructure.Tests.Domain;

public class CasillasComparadorTests
{
    [Fact]
    public void Flags_differences_beyond_two_centimos_per_box()
    {
        // For box 131 the proposal of 1000.00 is ten above the declared 990.00. Box 178 has
        // nothing declared.
        var casillas = new[]
        {
            new CasillaSunat("Ventas", "131", 0m, 1000.00m, 990.00m),
            new CasillaSunat("Compras", "178", 0m, 500.00m, 0m),
        };
        var r = CasillasComparador.Comparar(calculadoIgvVentas: 1000.05m, calculadoIgvCompras: 500.02m, casillas);

        Assert.True(r.HayDatos);
        Assert.Equal(new[] { "131", "178" }, r.Conceptos.Select(c => c.Casilla));
        // 0.05 over the proposal is flagged; 0.02 is within tolerance; 0 declared means not yet filed.
        Assert.Equal(new[] { "CALC_DIFIERE_PROPUESTA", "PROPUESTA_DIFIERE_DDJJ" }, r.Observaciones.Select(o => o.Codigo));
        // With no boxes there is nothing to compare, and SIN_CASILLAS_SUNAT is the only
        // observation.
        Assert.Equal("SIN_CASILLAS_SUNAT", Assert.Single(CasillasComparador.Comparar(1m, 1m, null).Observaciones).Codigo);
    }
}
