namespace Garbebex.Domain.DataSource;

/// <summary>
/// Contrato para adaptadores de datos externos (SIRE, CCE, XML).
/// Cada adaptador expone su Fuente, su prioridad para dedup, capabilities
/// declaradas, y dos operaciones: obtener comprobantes (fetch) y probar salud (sonda).
/// Replica el read-only-first contract: no hay write path.
/// </summary>
public interface IDataSource
{
    /// <summary>
    /// Prioridad decides which source wins when the same invoice comes from more than one source.
    /// </summary>
    Fuente Fuente { get; }
    int Prioridad { get; }
    SourceCapabilities Capabilities { get; }

    /// <summary>
    /// Read-only: fetches invoices for the given period and never writes back.
    /// </summary>
    Task<IReadOnlyList<ComprobanteEstandar>> FetchAsync(Guid empresaId, PeriodoRange periodo, CancellationToken ct);

    Task<SourceHealth> ProbeHealthAsync(CancellationToken ct);
}
