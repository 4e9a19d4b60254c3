/*
 * Runs IgvCalculator and RentaCalculator through OrchestratorPreliquidacionReader over fake
 * sources. The documents come from the reader, while the empresa and any earlier preliquidación
 * come from an in-memory context. Every call to Db builds a database under a new GUID name, so
 * cases share no state. A small record flattens the IGV result and its observation codes, so one
 * assertion compares a whole outcome.
 */
using Garbebex.Domain.DataSource;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Preliquidaciones;
using Garbebex.Infrastructure.Rules;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

/// <summary>IGV and renta through the orchestrator reader; rules not loaded, so the code's fallbacks apply.</summary>
public class CalculatorTests
{
    /// <summary>
    /// One empresa id is reused by every in-memory database; the databases are separate, so the
    /// reuse causes no clash.
    /// </summary>
    private static readonly Guid EmpresaId = Guid.NewGuid();
    private static readonly DateOnly Periodo = new(2026, 3, 1);
    private static readonly RulesEngineService Rules = new(NullLogger<RulesEngineService>.Instance);

    private static GarbebexDbContext Db(string? regimen, decimal? coeficiente = null, decimal creditoAnterior = 0m)
    {
        var db = new GarbebexDbContext(new DbContextOptionsBuilder<GarbebexDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        db.Empresas.Add(new Empresa { Id = EmpresaId, Ruc = "20100000001", RegimenTributario = regimen, CoeficienteRenta = coeficiente });
        // A prior credit is stored as last month's preliquidación so the calculator can carry it
        // over. Zero writes no row.
        if (creditoAnterior > 0m)
            db.Preliquidaciones.Add(new Preliquidacion { Id = Guid.NewGuid(), EmpresaId = EmpresaId, Periodo = Periodo.AddMonths(-1), CreditoFiscal = creditoAnterior });
        db.SaveChanges();
        return db;
    }

    /// <summary>
    /// A single healthy SIRE source at priority 10, so documents are read with no fallback.
    /// </summary>
    private static OrchestratorPreliquidacionReader Reader(params ComprobanteEstandar[] docs) =>
        new(new DataSourceOrchestrator([new FakeSource(Fuente.SunatSire, 10, docs)], NullLogger<DataSourceOrchestrator>.Instance));

    private static ComprobanteEstandar Venta(decimal? gravada, decimal? igv, decimal? exonerada = null) =>
        new() { TipoOperacion = TipoOperacion.Venta, Serie = "F001", Numero = "1", BaseGravada = gravada, Igv = igv, BaseExonerada = exonerada };

    private static ComprobanteEstandar Compra(decimal? gravada, decimal? igv, decimal? dgng = null, decimal? dng = null, bool excluido = false) =>
        new() { TipoOperacion = TipoOperacion.Compra, Serie = "E001", Numero = "7", BaseGravada = gravada, Igv = igv, IgvDgng = dgng, IgvDng = dng, ExcluidoCredito = excluido };

    /// <summary>
    /// Flattened IGV result; SaldoAFavor takes the calculator's CreditoFiscal.
    /// </summary>
    private sealed record Igv(decimal Ventas, decimal Compras, decimal APagar, decimal SaldoAFavor, string[] Codigos, string Fuente, bool Fallback);

    private static async Task<Igv> CalcularIgv(GarbebexDbContext db, IPreliquidacionDataReader reader)
    {
        var r = await new IgvCalculator(db, Rules, reader).CalcularAsync(EmpresaId, Periodo, default);
        return new(r.IgvVentas, r.IgvCompras, r.IgvAPagar, r.CreditoFiscal, [.. r.Observaciones.Select(o => o.Codigo)], r.Fuente, r.DesdeFallback);
    }

    [Fact]
    public async Task Igv_reads_sales_and_purchases_in_their_own_places_through_the_orchestrator()
    {
        // SIRE reports down, so the orchestrator falls back to the XML cache, and the result
        // records both the source and the fallback.
        var sire = new FakeSource(Fuente.SunatSire, 10, [], healthy: false);
        var cache = new FakeSource(Fuente.XmlCache, 30, [Venta(1000m, 180m), Compra(500m, 90m)]);
        var reader = new OrchestratorPreliquidacionReader(new DataSourceOrchestrator([sire, cache], NullLogger<DataSourceOrchestrator>.Instance));

        var r = await CalcularIgv(Db("GENERAL"), reader);

        Assert.Equal((180m, 90m, 90m, 0m), (r.Ventas, r.Compras, r.APagar, r.SaldoAFavor));
        Assert.Equal(("XML_CACHE", true), (r.Fuente, r.Fallback));
        // The fallback notice comes before IGV_VENTAS_MAYOR, and the assertion depends on that
        // order.
        Assert.Equal(["FUENTE_FALLBACK_CACHE", "IGV_VENTAS_MAYOR"], r.Codigos);
    }

    [Fact]
    public async Task Igv_credit_drops_excluded_and_non_taxed_purchases_prorates_mixed_ones_and_carries_over()
    {
        // Coefficient 800 / 1000 = 0.8: 20 of the mixed 100 is cut; 50 excluded and 10 DNG give no credit.
        var r = await CalcularIgv(Db("GENERAL", creditoAnterior: 30m), Reader(
            Venta(800m, 144m, exonerada: 200m), Compra(null, 100m, dgng: 100m), Compra(null, 50m, excluido: true), Compra(null, 10m, dng: 10m)));

        // Purchases credit 80 of the mixed 100 and nothing from the excluded 50 or the DNG 10.
        // Then 144 minus 80 minus the carried 30 leaves 34 to pay.
        Assert.Equal((144m, 80m, 34m, 0m), (r.Ventas, r.Compras, r.APagar, r.SaldoAFavor));
        Assert.Equal(["SALDO_A_FAVOR_ARRASTRADO", "CREDITO_FISCAL_EXCLUIDO_MANUAL", "CREDITO_FISCAL_EXCLUIDO_DNG", "CREDITO_FISCAL_PRORRATEADO", "IGV_VENTAS_MAYOR"], r.Codigos);
    }

    [Fact]
    public async Task Igv_flags_documents_keeps_saldo_a_favor_and_does_not_apply_to_nrus()
    {
        var docs = new[] { Compra(100m, 18.02m), Venta(100m, 0m) };

        var r = await CalcularIgv(Db("GENERAL"), Reader(docs));
        // With no sales IGV, the 18.02 of purchase IGV is not payable and is kept as saldo a
        // favor.
        Assert.Equal((0m, 18.02m, 0m, 18.02m), (r.Ventas, r.Compras, r.APagar, r.SaldoAFavor));
        Assert.Equal(["IGV_CALCULO_INCONSISTENTE", "SIN_IGV"], r.Codigos);

        // Under NRUS the same documents give all zeros and a single code.
        var nrus = await CalcularIgv(Db("NRUS"), Reader(docs));
        Assert.Equal((0m, 0m, 0m, 0m), (nrus.Ventas, nrus.Compras, nrus.APagar, nrus.SaldoAFavor));
        Assert.Equal(["IGV_NO_APLICA_NRUS"], nrus.Codigos);
    }

    /// <summary>
    /// Worked cases: RER takes 1.5%, so 1000.50 gives 15.0075, rounded to 15.01. Lowercase rmt is
    /// accepted and pays 1% of 1000. No regime with a 0.02 coefficient gives 20. GENERAL with a
    /// 0.01 coefficient still pays 15 on the fixed-percentage path. NRUS pays a fixed 20 at 5000
    /// and 50 at 9000.
    /// </summary>
    [Theory]
    [InlineData("NRUS", null, 5000, "NRUS_CUOTA_FIJA", 20, null)]
    [InlineData("NRUS", null, 9000, "NRUS_CUOTA_FIJA", 50, "REGIMEN_EXCEDE_TOPE")]
    [InlineData("RER", null, 1000.50, "RER_DEFINITIVO", 15.01, null)]
    [InlineData("rmt", null, 1000, "RMT_PAGO_CUENTA", 10, "RMT_SOBRE_LIMITE_300UIT")]
    [InlineData(null, 0.02, 1000, "COEFICIENTE", 20, null)]
    [InlineData("GENERAL", 0.01, 1000, "PORCENTAJE_FIJO", 15, null)]
    [InlineData("GENERAL", null, 0, "PORCENTAJE_FIJO", 0, "SIN_INGRESOS_MES")]
    public async Task Renta_pago_a_cuenta_follows_the_regime_on_sales_only(string? regimen, double? coef, double ingresos, string path, double pago, string? observacion)
    {
        // Purchases are in the data too: they must never count as income.
        var docs = new List<ComprobanteEstandar> { Compra(99999m, 0m) };
        // The sale splits ingresos 60/40 into gravada and exonerada, and the expected income is
        // their sum. The 99999 purchase must not add to it.
        if (ingresos > 0) docs.Add(Venta((decimal)ingresos * 0.6m, 0m, exonerada: (decimal)ingresos * 0.4m));

        // The coefficient arrives as a double because attribute arguments cannot be decimal, so it
        // is converted here.
        var r = await new RentaCalculator(Db(regimen, (decimal?)coef), Rules, Reader([.. docs])).CalcularAsync(EmpresaId, Periodo, default);

        Assert.Equal(((decimal)ingresos, path, (decimal)pago), (r.IngresosMes, r.RegimenAplicado, r.PagoACuenta));
        // No observation means an empty list is expected; otherwise exactly that one code.
        Assert.Equal(observacion is null ? [] : [observacion], r.Observaciones.Select(o => o.Codigo));
    }
}
