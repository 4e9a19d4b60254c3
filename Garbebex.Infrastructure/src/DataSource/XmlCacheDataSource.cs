using Garbebex.Domain.DataSource;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Adaptador de fuente SECUNDARIA (prioridad 30, detrás de <see cref="SunatDirectaDataSource"/>):
/// los XML ya ingeridos en <c>xml_documents</c> de la empresa cuya fecha de emisión cae en los meses
/// del rango. Emitidos por la empresa = ventas; el resto = compras. El XML no pasó por SIRE: quedan
/// <see cref="ValidationStatus.PendienteSunat"/>.
/// </summary>
public sealed class XmlCacheDataSource : IDataSource
{
    public const int PrioridadSecundaria = 30;

    private readonly GarbebexDbContext _db;

    public XmlCacheDataSource(GarbebexDbContext db) =>
        _db = db ?? throw new ArgumentNullException(nameof(db));

    public Fuente Fuente => Fuente.XmlCache;

    public int Prioridad => PrioridadSecundaria;

    public SourceCapabilities Capabilities => SourceCapabilities.ComprasYVentas;

    public Task<SourceHealth> ProbeHealthAsync(CancellationToken ct) =>
        // Lectura local de los XML ya archivados: siempre disponible.
        Task.FromResult(SourceHealth.Sana("xml_cache_local"));

    public async Task<IReadOnlyList<ComprobanteEstandar>> FetchAsync(
        Guid empresaId, PeriodoRange periodo, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(periodo);

        var desde = new DateOnly(periodo.Desde.Year, periodo.Desde.Month, 1);
        var hasta = new DateOnly(periodo.Hasta.Year, periodo.Hasta.Month, 1).AddMonths(1);

        var ruc = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Ruc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        var docs = await _db.XmlDocuments.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId && d.FechaEmision >= desde && d.FechaEmision < hasta)
            .Select(d => new
            {
                d.TipoComprobante, d.Serie, d.Numero, d.FechaEmision, d.RucEmisor, d.RazonSocialEmisor,
                d.RucReceptor, d.DocumentoReceptor, d.Moneda, d.MontoTotal
            }).ToListAsync(ct).ConfigureAwait(false);

        return docs.Select(d => new ComprobanteEstandar
        {
            TipoComprobante = d.TipoComprobante,
            Serie = d.Serie,
            Numero = d.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FechaEmision = d.FechaEmision,
            RucEmisor = d.RucEmisor,
            RazonSocialEmisor = d.RazonSocialEmisor,
            RucReceptor = d.RucReceptor ?? d.DocumentoReceptor ?? string.Empty,
            Moneda = d.Moneda,
            MontoTotal = d.MontoTotal,
            TipoOperacion = d.RucEmisor == ruc ? TipoOperacion.Venta : TipoOperacion.Compra,
            Fuente = Fuente.XmlCache,
            ValidationStatus = ValidationStatus.PendienteSunat,
        }).ToList();
    }
}
