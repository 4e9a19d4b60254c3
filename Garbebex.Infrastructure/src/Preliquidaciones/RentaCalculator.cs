using Garbebex.Domain.Entities;
using Garbebex.Domain.Preliquidaciones;
using Garbebex.Domain.DataSource;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Preliquidaciones;

/// <summary>
/// Renta mensual (pago a cuenta) según el régimen tributario de la empresa (NRUS, RER, RMT o General).
/// Toda tasa/cuota/tope sale del <see cref="IRulesEngine"/>; los valores en código solo son el fallback
/// cuando la regla no está sembrada.
/// <b>UIT de referencia:</b> siempre la regla <c>renta.uit_vigente</c>, informada en el resultado
/// (<see cref="RentaCalculationResult.Uit"/>).
/// Las ventas del período se leen vía <see cref="IPreliquidacionDataReader"/>. Ingreso del mes = suma de
/// BaseGravada + BaseExonerada + BaseInafecta de las ventas. Un período SIN ventas se reporta como
/// <c>Observacion SIN_INGRESOS_MES</c> y pago a cuenta S/ 0.00.
/// El resultado lleva la versión de las reglas usada en el cálculo.
/// </summary>
public sealed class RentaCalculator : IRentaCalculator
{
    /// <summary>Fallback 1.5% si la regla no está sembrada.</summary>
    private const decimal PorcentajeFijo = 0.015m;

    private readonly GarbebexDbContext _db;
    private readonly IRulesEngine _rules;
    private readonly IPreliquidacionDataReader _reader;

    public RentaCalculator(GarbebexDbContext db, IRulesEngine rules, IPreliquidacionDataReader? reader = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        // Si no se inyecta un reader, se usa la lectura directa de las tablas.
        _reader = reader ?? new TablasDirectoPreliquidacionReader(db);
    }

    /// <summary>
    /// Suma las BASES GRAVADA + EXONERADA + INAFECTA de todas las ventas del mes
    /// (campos de <see cref="ComprobanteEstandar"/>) y aplica la regla del régimen de la empresa.
    /// </summary>
    public async Task<RentaCalculationResult> CalcularAsync(Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        // The yyyyMM key is used only in the no-sales message; for example, a period of 2024-03-15
        // reads as 202403.
        var periodoKey = periodo.ToString("yyyyMM");

        // UIT de referencia = la regla `renta.uit_vigente` del motor; solo acompaña al resultado.
        var uit = _rules.GetRule("renta.uit_vigente")?.AsDecimal ?? UitDefault;

        // A missing company row leaves datos null, so the calculation still runs as GENERAL with
        // no coefficient and falls back to the fixed percentage.
        var datos = await _db.Empresas
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.CoeficienteRenta, e.RegimenTributario })
            .SingleOrDefaultAsync(ct)
            .ConfigureAwait(false);
        var coeficiente = datos?.CoeficienteRenta;
        // The switch matches upper-case names, so a lower-case "rmt" stored for the company still
        // reaches the RMT branch, and any unknown regime goes to default.
        var regimen = (datos?.RegimenTributario ?? "GENERAL").ToUpperInvariant();

        var data = await _reader.LeerAsync(empresaId, periodo, ct).ConfigureAwait(false);
        // Null bases count as zero, and an empty sales list sums to 0, which triggers the
        // SIN_INGRESOS_MES warning below.
        var ingresosMes = data.Ventas.Sum(v => (v.BaseGravada ?? 0m) + (v.BaseExonerada ?? 0m) + (v.BaseInafecta ?? 0m));

        var observaciones = new List<Observacion>();
        if (ingresosMes == 0m)
        {
            observaciones.Add(new Observacion(
                "SIN_INGRESOS_MES",
                $"No hay ventas (RVIE) para el período {periodoKey}: pago a cuenta de Renta S/ 0.00.",
                "WARNING"));
        }

        // Helper local: lee el monto de la regla y cae al default si la clave no está sembrada.
        decimal R(string key, decimal fallback) => _rules.GetRule(key)?.AsDecimal ?? fallback;

        decimal pagoACuenta;
        string path;
        decimal? coef = null;

        switch (regimen)
        {
            // NRUS: cuota FIJA mensual según categoría por ingreso del mes:
            //   hasta renta.nrus_cat1_ingresos_hasta → renta.nrus_cat1_cuota
            //   por encima → renta.nrus_cat2_cuota
            // Si el ingreso supera renta.nrus_cat2_ingresos_hasta se observa: el contribuyente
            // debería cambiar de régimen.
            case "NRUS":
            {
                var cat1Hasta = R("renta.nrus_cat1_ingresos_hasta", 5000m);
                var cat2Hasta = R("renta.nrus_cat2_ingresos_hasta", 8000m);
                // The boundary is inclusive, so income exactly at cat1Hasta pays the category 1
                // quota. With the fallbacks, S/ 5000 pays 20 and S/ 5000.01 pays 50.
                pagoACuenta = ingresosMes <= cat1Hasta
                    ? R("renta.nrus_cat1_cuota", 20m)
                    : R("renta.nrus_cat2_cuota", 50m);
                path = "NRUS_CUOTA_FIJA";
                // Exceeding the ceiling only adds a warning; the category 2 quota is still
                // charged.
                if (ingresosMes > cat2Hasta)
                {
                    observaciones.Add(new Observacion(
                        "REGIMEN_EXCEDE_TOPE",
                        $"Ingresos del mes (S/ {ingresosMes:N2}) superan el tope NRUS (S/ {cat2Hasta:N2}): " +
                        "el contribuyente debería cambiar de régimen.",
                        "WARNING"));
                }
                break;
            }

            // RER: tasa única (renta.rer_tasa) sobre los ingresos netos del mes.
            case "RER":
            {
                var tasa = R("renta.rer_tasa", 0.015m);
                // With the fallback 0.015, an income of 1000.50 gives 15.0075, which rounds to
                // 15.01. Midpoints round away from zero.
                pagoACuenta = Math.Round(ingresosMes * tasa, 2, MidpointRounding.AwayFromZero);
                path = "RER_DEFINITIVO";
                break;
            }

            // RMT: pago a cuenta = renta.rmt_tasa_hasta_limite sobre ingresos del mes; se informa
            // el tope renta.rmt_uit_limite_pago_cuenta (en UIT) hasta el cual vale esa tasa.
            case "RMT":
            {
                var tasaRmt = R("renta.rmt_tasa_hasta_limite", 0.01m);
                var limitRmt = R("renta.rmt_uit_limite_pago_cuenta", 300m);
                // The limit is never compared with income here. It only feeds the message, so the
                // rate applies to the whole month regardless of accumulated income.
                pagoACuenta = Math.Round(ingresosMes * tasaRmt, 2, MidpointRounding.AwayFromZero);
                path = "RMT_PAGO_CUENTA";
                // This INFO note is added on every RMT calculation, not only when the limit is
                // exceeded. Its text fixes "1%" even when the rule rate differs.
                observaciones.Add(new Observacion(
                    "RMT_SOBRE_LIMITE_300UIT",
                    $"RMT: pago a cuenta 1% válido hasta {limitRmt:0} UIT (S/ {limitRmt * uit:N0}) de ingresos " +
                    "netos acumulados en el año; superado ese tope pasa a coeficiente del Régimen General.",
                    "INFO"));
                break;
            }

            // GENERAL: se aplica el coeficiente de la empresa si está informado y es >= al piso
            // (renta.general_piso_coeficiente); si no, el porcentaje fijo (renta.general_porcentaje_fijo).
            default:
            {
                var piso = R("renta.general_piso_coeficiente", 0.015m);

                // The comparison is inclusive, so a coefficient equal to the floor is used as the
                // coefficient. A null or lower coefficient falls to the fixed percentage, and coef
                // then stays null in the result.
                if (coeficiente.HasValue && coeficiente.Value >= piso)
                {
                    path = "COEFICIENTE";
                    coef = coeficiente.Value;
                    pagoACuenta = Math.Round(ingresosMes * coeficiente.Value, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    path = "PORCENTAJE_FIJO";
                    pagoACuenta = Math.Round(ingresosMes * R("renta.general_porcentaje_fijo", PorcentajeFijo), 2, MidpointRounding.AwayFromZero);
                }
                break;
            }
        }

        return new RentaCalculationResult(
            ingresosMes,
            path,
            coef,
            pagoACuenta,
            uit,
            observaciones,
            _rules.CurrentVersion);
    }

    /// <summary>Fallback UIT = 5500 si la regla no está sembrada.</summary>
    private const decimal UitDefault = 5500m;
}
