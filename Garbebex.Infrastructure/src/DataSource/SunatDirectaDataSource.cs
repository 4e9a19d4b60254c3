/*
 * Reads one company's purchase and sales records for a single tax period from the local database
 * and merges them into one list of standard vouchers. FetchAsync runs two read-only queries in
 * turn on the injected context, each selecting only the needed columns, then maps purchases first
 * and sales second. The health probe reports healthy without touching the database.
 */
using System.Runtime.CompilerServices;
using Garbebex.Domain.DataSource;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Adaptador de fuente de datos PRIMARIA (prioridad 10) sobre el sustrato local
/// del conector SIRE (INV-41): union read-only de <c>rce_record</c> y
/// <c>rvie_record</c> por <c>empresa_id</c> + <c>per_tributario</c>.
/// </summary>
public sealed class SunatDirectaDataSource : IDataSource
{
    /// <summary>Prioridad de esta fuente (mayor que cualquier fuente secundaria).</summary>
    public const int PrioridadPrimaria = 10;

    /// <summary>
    /// Request-scoped context. Both queries in FetchAsync go through it, so they must not overlap.
    /// </summary>
    private readonly GarbebexDbContext _db;

    /// <summary>Crea el adaptador sobre el <see cref="GarbebexDbContext"/> del request.</summary>
    public SunatDirectaDataSource(GarbebexDbContext db) =>
        _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <inheritdoc />
    public Fuente Fuente => Fuente.SunatSire;

    /// <inheritdoc />
    public int Prioridad => PrioridadPrimaria;

    /// <inheritdoc />
    public SourceCapabilities Capabilities => SourceCapabilities.ComprasYVentas;

    /// <inheritdoc />
    public Task<SourceHealth> ProbeHealthAsync(CancellationToken ct) =>
        // Lectura local del sustrato SIRE: siempre disponible.
        Task.FromResult(SourceHealth.Sana("sire_local"));

    /// <inheritdoc />
    public async Task<IReadOnlyList<ComprobanteEstandar>> FetchAsync(
        Guid empresaId, PeriodoRange periodo, CancellationToken ct)
    {
        // A null range throws here, before any query runs.
        ArgumentNullException.ThrowIfNull(periodo);

        // Only the start of the range picks the period. The invariant culture keeps the six digits
        // from depending on the thread culture, so they can match PerTributario exactly.
        var per = periodo.Desde.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture);

        // Each query is awaited before the next starts because an EF Core context does not allow
        // concurrent operations. The anonymous projection limits the columns read to those mapped
        // below.
        var compras = await _db.RceRecords.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == per)
            .Select(r => new
            {
                r.TipoComprobante, r.NumeroComprobante, r.FechaEmision,
                r.RucEmisor, r.RazonSocialEmisor, r.Moneda, r.Total, r.Igv,
                r.BaseImponibleGravada, r.IgvDgng, r.IgvDng, r.ExcluidoCredito
            }).ToListAsync(ct).ConfigureAwait(false);

        var ventas = await _db.RvieRecords.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == per)
            .Select(r => new
            {
                r.TipoComprobante, r.NumeroComprobante, r.FechaEmision,
                r.RucCliente, r.Moneda, r.Total, r.Igv,
                r.BaseImponibleGravada, r.BaseImponibleExonerada, r.BaseImponibleInafecta
            }).ToListAsync(ct).ConfigureAwait(false);

        // The capacity is the exact final count, so neither AddRange call has to grow the list.
        var resultado = new List<ComprobanteEstandar>(compras.Count + ventas.Count);

        // A missing Total becomes 0, while Igv and the bases keep their nulls. Every record is
        // marked ValidadoSunat without any check here.
        resultado.AddRange(compras.Select(r => new ComprobanteEstandar
        {
            TipoComprobante = r.TipoComprobante,
            Numero = r.NumeroComprobante,
            FechaEmision = r.FechaEmision,
            RucEmisor = r.RucEmisor,
            RazonSocialEmisor = r.RazonSocialEmisor,
            Moneda = r.Moneda,
            MontoTotal = r.Total ?? 0m,
            Igv = r.Igv,
            TipoOperacion = TipoOperacion.Compra,
            BaseGravada = r.BaseImponibleGravada,
            IgvDgng = r.IgvDgng,
            IgvDng = r.IgvDng,
            ExcluidoCredito = r.ExcluidoCredito,
            Fuente = Fuente.SunatSire,
            ValidationStatus = ValidationStatus.ValidadoSunat
        }));

        // Sales carry the customer's RUC as receptor and leave the emisor fields unset.
        // Compras-only fields such as IgvDgng are also not set.
        resultado.AddRange(ventas.Select(r => new ComprobanteEstandar
        {
            TipoComprobante = r.TipoComprobante,
            Numero = r.NumeroComprobante,
            FechaEmision = r.FechaEmision,
            RucReceptor = r.RucCliente,
            Moneda = r.Moneda,
            MontoTotal = r.Total ?? 0m,
            Igv = r.Igv,
            TipoOperacion = TipoOperacion.Venta,
            BaseGravada = r.BaseImponibleGravada,
            BaseExonerada = r.BaseImponibleExonerada,
            BaseInafecta = r.BaseImponibleInafecta,
            Fuente = Fuente.SunatSire,
            ValidationStatus = ValidationStatus.ValidadoSunat
        }));

        // Purchases come before sales in the result. The list is empty when neither table has rows
        // for the company and period.
        return resultado;
    }
}
