namespace Garbebex.Domain.DataSource;

/// <summary>
/// Lectura cross-source de comprobantes electrónicos para preliquidación.
/// El cálculo IGV necesita acceso directo a data sin pasar por el API REST.
/// Este contrato expone únicamente el resultado normalizado y deduplicado.
///
/// Desacopla la fusión de datos de las preliquidaciones/Renta
/// para permitir compilación independiente y testing con stubs.
/// </summary>
public interface IPreliquidacionDataReader
{
    /// <summary>
    /// Lee todos los comprobantes del período, deduplicados cross-source.
    /// </summary>
    /// <param name="empresaId">Empresa/RUC del cliente.</param>
    /// <param name="periodo">Mes fiscal YYYY-MM (cualquier día válido — el reader normaliza al rango completo).</param>
    /// <param name="ct">Cancellation token.</param>
    Task<PreliquidacionData> LeerAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);
}
