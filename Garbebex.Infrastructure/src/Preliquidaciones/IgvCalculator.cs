using Garbebex.Domain.DataSource;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Preliquidaciones;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Preliquidaciones;

/// <summary>
/// Calculates the mandatory IGV block of the preliquidación from the period's
/// sales and purchases, reconciled with the prior month's available credit.
///
/// Sales and purchases come from the configurable
/// <see cref="IPreliquidacionDataReader"/>.
///
/// The applicable tax rate is read from <c>regla_negocio</c>
/// (<c>igv.tasa_general</c>, 18 % when the rule is missing).
/// </summary>
public sealed class IgvCalculator : IIgvCalculator
{
    // Tolerances: tenths of a cent do not justify an observation.
    private const decimal ToleranciaIgv = 0.005m;

    private const decimal TasaIgvDefault = 18m;

    private readonly GarbebexDbContext _db;
    private readonly IRulesEngine _rules;
    private readonly IPreliquidacionDataReader _reader;

#pragma warning disable CS8981 // Shadow record: local normalized shape for RCE/RVIE.
    private sealed record ComprobanteIgv(
        decimal? BaseGravada,
        decimal? Igv,
        string Numero,
        decimal? IgvDgng = null,
        decimal? IgvDng = null,
        decimal? BaseNoGravada = null,
        bool Excluido = false);
#pragma warning restore CS8981

    /// <param name="reader">Fuente CONFIGURABLE de sales/purchases (contrato
    /// <see cref="IPreliquidacionDataReader"/>, PRD Cierre Contable Mensual
    /// GarbebexPrincipal). Por defecto
    /// <see cref="Infrastructure.DataSource.TablasDirectoPreliquidacionReader"/>.</param>
    public IgvCalculator(GarbebexDbContext db, IRulesEngine rules,
        IPreliquidacionDataReader? reader = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        // Without an injected reader, the calculator reads directly through the same context.
        _reader = reader ?? new Infrastructure.DataSource.TablasDirectoPreliquidacionReader(db);
    }

    public async Task<IgvCalculationResult> CalcularAsync(
        Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        var periodoYYYYMM = periodo.ToString("yyyyMM");
        // The rule is a percentage, for example 18, and not a fraction. techoFraccion (0.18) is
        // used only for the per-document maximum checks.
        var tasa = _rules.GetRule("igv.tasa_general")?.AsDecimal ?? TasaIgvDefault;
        var techoFraccion = tasa / 100m;

        // Régimen tributario CORRECTO (Issue 2). El NRUS (Nuevo RUS) NO declara
        // IGV mensual: su cuota fija es consolidada (no hay crédito fiscal ni
        // IGV a pagar). Se detecta antes de tocar SIRE.
        var raRow = await _db.Empresas
            .Where(e => e.Id == empresaId).Select(e => new { e.RegimenTributario, e.Rubro, e.RegionTributaria }).SingleOrDefaultAsync(ct).ConfigureAwait(false);
        var regimen = (raRow?.RegimenTributario ?? "GENERAL").ToUpperInvariant();
        // This check runs before the reader is called, so an NRUS company never reads sales or
        // purchases. It also never gets fallback or missing-data warnings. A missing company row
        // counts as GENERAL.
        if (regimen == "NRUS")
        {
            return new IgvCalculationResult(
                IgvCompras: 0m, IgvVentas: 0m, IgvAPagar: 0m, CreditoFiscal: 0m,
                Observaciones: [new Observacion("IGV_NO_APLICA_NRUS",
                    "Nuevo RUS: no declara IGV mensual — su cuota fija es consolidada (sin crédito fiscal ni IGV a pagar).",
                    "INFO")],
                RulesVersionUsed: _rules.CurrentVersion, Fuente: "SIRE", DesdeFallback: false);
        }

        // Sales + purchases del período: FUENTE CONFIGURABLE
        // (PRD Cierre Contable Mensual GarbebexPrincipal).
        var fuente = await _reader.LeerAsync(empresaId, periodo, ct).ConfigureAwait(false);

        // Only purchases carry the exclusion flag and the IgvDgng/IgvDng split. Sales carry only
        // the non-taxed base, which feeds the proration coefficient.
        var compras = fuente.Compras.Select(c => new ComprobanteIgv(
                c.BaseGravada, c.Igv, c.SerieNumero, c.IgvDgng, c.IgvDng,
                Excluido: c.ExcluidoCredito))
            .ToList();
        // A null exonerated or unaffected base counts as 0, so BaseNoGravada is never null for
        // sales.
        var ventas = fuente.Ventas.Select(c => new ComprobanteIgv(
                c.BaseGravada, c.Igv, c.SerieNumero,
                BaseNoGravada: (c.BaseExonerada ?? 0m) + (c.BaseInafecta ?? 0m)))
            .ToList();

        var observaciones = new List<Observacion>();
        if (fuente.DesdeFallback)
        {
            observaciones.Add(new Observacion(
                "FUENTE_FALLBACK_CACHE",
                $"SUNAT/SIRE no disponible — cálculo con el cache local ({fuente.Fuente}): " +
                $"cobertura parcial (solo ventas CCE, sin desglose de IGV ni compras). " +
                $"Recalculá cuando SUNAT vuelva para validar.",
                "WARNING"));
        }
        // This is a warning and not an early return. Every total comes out as zero, but any
        // carry-over still counts.
        if (compras.Count == 0 && ventas.Count == 0)
        {
            observaciones.Add(new Observacion(
                "SIN_DATOS_SIRE",
                $"No hay RCE ni RVIE descargados para el período {periodoYYYYMM}. " +
                $"Sincronizá SUNAT (Bandeja) antes de calcular.",
                "WARNING"));
        }

        var igvVentas = ventas.Sum(r => r.Igv ?? 0m);

        // Purchases excluded by the accountant give no fiscal credit: their IGV
        // is left out of the imputable credit and reported separately.
        var comprasImputables = compras.Where(r => !r.Excluido).ToList();
        var totalIgvCompras = comprasImputables.Sum(r => r.Igv ?? 0m);
        // Excluded purchases are still checked per document below, because that check uses the
        // full compras list.
        var totalIgvCompraExcluido = compras.Where(r => r.Excluido).Sum(r => r.Igv ?? 0m);

        // IGV of purchases destined to non-taxed operations (IgvDng) gives no
        // credit; the IgvDgng share of mixed purchases is prorated by the ratio
        // of taxed sales to total sales (art. 23 Ley IGV).
        var igvDgng = comprasImputables.Sum(r => r.IgvDgng ?? 0m);
        // The IgvDng total is IGV that gives no credit at all.
        var igvDng = comprasImputables.Sum(r => r.IgvDng ?? 0m);
        var baseGravadaVentas = ventas.Sum(r => r.BaseGravada ?? 0m);
        var baseNoGravadaVentas = ventas.Sum(r => r.BaseNoGravada ?? 0m);
        var baseTotalVentas = baseGravadaVentas + baseNoGravadaVentas;
        // With no sales base (no sales, or all bases null or zero) the coefficient is 1, so no
        // mixed-purchase credit is cut. Example: taxed base 800 and exonerated plus unaffected
        // base 200 give 800 / 1000 = 0.8.
        var coefIgv = baseTotalVentas > 0m ? baseGravadaVentas / baseTotalVentas : 1m;
        // Only the share of mixed-purchase IGV tied to non-taxed sales is cut. Example: IgvDgng
        // 100 with a coefficient of 0.8 cuts 20. The full IgvDgng stays inside totalIgvCompras and
        // is reduced only by this amount.
        var credProporcionado = igvDgng * (1m - coefIgv);

        // Fiscal credit = IGV of imputable purchases − IGV destined to non-taxed
        // operations − the prorated cut of mixed purchases, floored at zero.
        var credDeducible = Math.Max(totalIgvCompras - igvDng - credProporcionado, 0m);

        var periodoAnterior = periodo.AddMonths(-1);
        // A missing prior row counts as no carry-over (SingleOrDefault gives 0). SingleOrDefault
        // throws if two rows share the company and period.
        var priorCredit = await _db.Preliquidaciones.AsNoTracking()
            .Where(p => p.EmpresaId == empresaId && p.Periodo == periodoAnterior)
            .Select(p => p.CreditoFiscal)
            .SingleOrDefaultAsync(ct).ConfigureAwait(false);

        // Example: a credit of 50 this month plus 30 carried over, against IGV on sales of 100,
        // gives 80 available and 20 payable. At most one of payable or in favour is non-zero, and
        // both are zero when the credit equals the sales IGV.
        var creditoDisponible = credDeducible + priorCredit;
        var saldoAFavor = Math.Max(creditoDisponible - igvVentas, 0m);
        var igvAPagar = Math.Max(igvVentas - creditoDisponible, 0m);

        // Thresholds of one cent keep sub-cent residues from producing notes.
        if (priorCredit >= 0.01m)
        {
            observaciones.Add(new Observacion(
                "SALDO_A_FAVOR_ARRASTRADO",
                $"Se arrastró saldo a favor de crédito fiscal de S/ {priorCredit:N2} del período anterior (Ley IGV art. 25).",
                "INFO"));
        }
        if (totalIgvCompraExcluido >= 0.01m)
        {
            observaciones.Add(new Observacion(
                "CREDITO_FISCAL_EXCLUIDO_MANUAL",
                $"Se excluyeron S/ {totalIgvCompraExcluido:N2} de IGV de compras marcadas por el " +
                $"contador como no computables (gasto personal / no del negocio).",
                "INFO"));
        }
        if (igvDng >= 0.01m)
        {
            observaciones.Add(new Observacion(
                "CREDITO_FISCAL_EXCLUIDO_DNG",
                $"Se excluyó S/ {igvDng:N2} de IGV de compras destinadas a operaciones NO gravadas (no dan crédito fiscal).",
                "INFO"));
        }
        if (credProporcionado >= 0.01m)
        {
            observaciones.Add(new Observacion(
                "CREDITO_FISCAL_PRORRATEADO",
                $"Compras mixtas (gravadas y no gravadas): crédito prorrateado al coeficiente {coefIgv:P2} (art. 23 Ley IGV) — se recortaron S/ {credProporcionado:N2} de IGV.",
                "INFO"));
        }

        // This repeats the condition that makes igvAPagar positive, so the note appears exactly
        // when an amount is payable.
        if (igvVentas > creditoDisponible)
        {
            observaciones.Add(new Observacion(
                "IGV_VENTAS_MAYOR",
                $"El IGV de ventas (S/ {igvVentas:N2}) supera al crédito fiscal disponible (S/ {creditoDisponible:N2}, incluido el arrastre): corresponde IGV a pagar S/ {igvVentas - creditoDisponible:N2}, no crédito a favor.",
                "INFO"));
        }

        DetectarPorComprobante(compras, "compra", techoFraccion, observaciones);
        DetectarPorComprobante(ventas, "venta", techoFraccion, observaciones);
        AgregarContextoFiscal(raRow?.Rubro, raRow?.RegionTributaria, observaciones);

        return new IgvCalculationResult(
            IgvCompras: credDeducible,
            IgvVentas: igvVentas,
            IgvAPagar: igvAPagar,
            CreditoFiscal: saldoAFavor,
            Observaciones: observaciones,
            RulesVersionUsed: _rules.CurrentVersion,
            Fuente: fuente.Fuente,
            DesdeFallback: fuente.DesdeFallback);
    }

    /// <summary>
    /// Non-blocking informational patterns keyed on the declared
    /// <c>rubro</c>/<c>region_tributaria</c>: restaurant/hotel → the reduced
    /// MYPE IGV is legitimate; Amazonía → a 0 %/exonerated IGV is not a data
    /// gap; Loreto → no general exemption, the IGV refund applies up to a cap.
    /// </summary>
    private void AgregarContextoFiscal(
        string? rubro, string? region,
        List<Observacion> observaciones)
    {
        if (rubro == "RESTAURANTE" || rubro == "HOTEL")
        {
            // The rule holds a whole percentage and is printed with no decimals, so 8 shows as 8%.
            var tasaReducida = _rules.GetRule("igv.tasa_ley_31556_2026")?.AsDecimal ?? 8m;
            observaciones.Add(new Observacion(
                "CONTEXTO_RUBRO_LEY_31556",
                $"Rubro {rubro}: si es MYPE, la tasa reducida de IGV {tasaReducida:0}% (Ley 31556, vigente hasta " +
                $"2026) es legítima — un IGV declarado por debajo del 18% no es un error de cálculo.",
                "INFO"));
        }

        // Amazonía and Loreto are mutually exclusive, so at most one regional note is added. The
        // rubro note is independent of both.
        if (region == "AMAZONIA")
        {
            observaciones.Add(new Observacion(
                "CONTEXTO_REGION_AMAZONIA",
                "Región Amazonía (Ley 27037): las ventas de bienes/servicios consumidos en la zona están exoneradas de IGV (0%) — un IGV de ventas en cero es esperado, no falta de datos.",
                "INFO"));
        }
        else if (region == "LORETO")
        {
            // Unlike the rates, this default is a fraction, 0.18, printed with P0 as 18 %.
            var tope = _rules.GetRule("igv.reintegro_loreto_tope_ventas_no_gravadas")?.AsDecimal ?? 0.18m;
            observaciones.Add(new Observacion(
                "CONTEXTO_REGION_LORETO",
                $"Loreto: sin exoneración general de IGV (Ley 30896); aplica reintegro tributario del IGV de " +
                $"compras, con tope del {tope:P0} de las ventas no gravadas (Arts. 45-49 TUO Ley IGV).",
                "INFO"));
        }
    }

    private static void DetectarPorComprobante(
        IEnumerable<ComprobanteIgv> records, string clase, decimal techoFraccion,
        List<Observacion> observaciones)
    {
        foreach (var r in records)
        {
            // A missing number is shown as "?" so the warning text stays readable.
            var numero = string.IsNullOrEmpty(r.Numero) ? "?" : r.Numero;
            var baseGravada = r.BaseGravada ?? 0m;
            var igv = r.Igv ?? 0m;

            // Exempt or zero-base documents produce no per-document warning. A record with a
            // negative base or IGV is skipped by both checks.
            if (baseGravada > 0m && igv == 0m)
            {
                observaciones.Add(new Observacion(
                    "SIN_IGV",
                    $"Comprobante de {clase} {numero}: base imponible S/ {baseGravada:N2} sin IGV declarado.",
                    "WARNING"));
            }
            else if (baseGravada > 0m && igv > 0m)
            {
                var maximoLegal = Math.Round(baseGravada * techoFraccion, 2, MidpointRounding.AwayFromZero);
                // The legal maximum is rounded to cents before the comparison, and differences
                // within ToleranciaIgv are ignored. Example: a base of 100.03 at 18 % gives
                // 18.0054, rounded to 18.01. A declared 18.01 passes and 18.02 is flagged. IGV
                // below the maximum is never flagged.
                if (igv - maximoLegal > ToleranciaIgv)
                {
                    observaciones.Add(new Observacion(
                        "IGV_CALCULO_INCONSISTENTE",
                        $"Comprobante de {clase} {numero}: IGV declarado S/ {igv:N2} supera el máximo legal " +
                        $"S/ {maximoLegal:N2} (base S/ {baseGravada:N2} × {techoFraccion:P0}).",
                        "WARNING"));
                }
            }
        }
    }
}
