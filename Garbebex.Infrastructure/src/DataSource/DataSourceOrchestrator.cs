using Garbebex.Domain.DataSource;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Orquestador multi-fuente de la lectura de comprobantes de una empresa. Decide por señal QUÉ
/// fuente responde:
/// <list type="number">
///   <item><description>Recorre las fuentes ORDENADAS por prioridad ascendente.</description></item>
///   <item><description>Omite las fuentes cuyo circuit-breaker no permite el intento.</description></item>
///   <item><description>PRIMERO prueba su salud. Si no es sana → sigue a la siguiente.</description></item>
///   <item><description>Si responde, intenta leer. Si LECTURA OK → retorna esa lista; <c>DesdeFallback</c>
///   indica que alguna fuente anterior no estuvo disponible.</description></item>
///   <item><description>Si la fuente falla pese a verse sana, se sigue a la siguiente.</description></item>
/// </list>
/// Si ninguna fuente responde, retorna una lista vacía.
/// </summary>
public sealed class DataSourceOrchestrator
{
    private readonly IReadOnlyList<IDataSource> _sources;
    private readonly ILogger<DataSourceOrchestrator> _logger;
    private readonly SourceBreakerRegistry? _breakers;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="sources">Fuentes inyectadas por DI (cualquier orden; se ordenan por prioridad).</param>
    /// <param name="logger">Logger.</param>
    /// <param name="breakers">Registry de circuit-breakers por fuente (opcional).</param>
    public DataSourceOrchestrator(
        IEnumerable<IDataSource> sources,
        ILogger<DataSourceOrchestrator> logger,
        SourceBreakerRegistry? breakers = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _breakers = breakers;
        // The order is fixed at construction; with OrderBy, sources of equal priority keep the
        // order in which they were injected.
        _sources = sources.OrderBy(s => s.Prioridad).ToList();
    }

    /// <summary>Fuentes ordenadas por prioridad (expuesta para inspección/tests).</summary>
    public IReadOnlyList<IDataSource> Fuentes => _sources;

    /// <summary>
    /// Lee los comprobantes de la empresa en el período aplicando el chain de prioridad.
    /// </summary>
    /// <param name="empresaId">Tenant.</param>
    /// <param name="periodo">Período a leer.</param>
    /// <param name="ct">Token de cancelación.</param>
    /// <returns>Resultado con la lista normalizada y la fuente responsable.</returns>
    public async Task<DataSourceResult> FetchBestAsync(
        Guid empresaId, PeriodoRange periodo, CancellationToken ct)
    {
        // empresaId is not validated; Guid.Empty is passed to the sources as is.
        ArgumentNullException.ThrowIfNull(periodo);

        var huboFuenteSuperiorNoDisponible = false;

        foreach (var src in _sources)
        {
            // Circuit-breaker: si la fuente está abierta no se intenta en absoluto.
            if (_breakers is not null && !_breakers.AllowsAttempt(src.Fuente))
            {
                _logger.LogInformation(
                    "DataSource {Fuente}: circuit-breaker OPEN — se omite sin tocar SUNAT.", src.Fuente);
                huboFuenteSuperiorNoDisponible = true;
                continue;
            }

            // A probe failure is treated like an unhealthy source: the loop moves on instead of
            // aborting the read.
            SourceHealth health;
            try
            {
                // Cancellation requested through ct propagates; any other probe failure
                // degrades to the next source.
                health = await src.ProbeHealthAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "DataSource {Fuente}: probe de salud falló — se omite.", src.Fuente);
                huboFuenteSuperiorNoDisponible = true;
                continue;
            }

            if (!health.IsHealthy)
            {
                _logger.LogInformation(
                    "DataSource {Fuente} no disponible ({Estado}) — degradando.", src.Fuente, health.Estado);
                huboFuenteSuperiorNoDisponible = true;
                continue;
            }

            try
            {
                // The first source that reads successfully wins, even when it returns an empty
                // list; lower-priority sources are not consulted.
                var comprobantes = await src.FetchAsync(empresaId, periodo, ct).ConfigureAwait(false);
                return new DataSourceResult(src.Fuente, comprobantes, huboFuenteSuperiorNoDisponible);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex,
                    "DataSource {Fuente}: fetch falló pese a estar sana — degradando a la siguiente.", src.Fuente);
                // The breaker is not notified of the failure here; any breaker state is managed
                // outside this loop.
                huboFuenteSuperiorNoDisponible = true;
            }
        }

        _logger.LogInformation(
            "Ninguna fuente sana con datos para empresa {Empresa} — lista vacía.", empresaId);
        // With no source available, DesdeFallback is false and Fuente is null, so "no data" is
        // told apart from a fallback only by the null Fuente.
        return DataSourceResult.Vacio();
    }
}

/// <summary>
/// Resultado de la orquestación: la fuente que respondió y sus comprobantes normalizados.
/// </summary>
/// <param name="Fuente">Fuente que respondió; <c>null</c> si ninguna respondió.</param>
/// <param name="Comprobantes">Comprobantes en valor estándar (vacía si ninguna respondió).</param>
/// <param name="DesdeFallback">
/// true si alguna fuente de mayor prioridad no estuvo disponible o falló antes de la que respondió.
/// </param>
public sealed record DataSourceResult(
    Fuente? Fuente,
    IReadOnlyList<ComprobanteEstandar> Comprobantes,
    bool DesdeFallback)
{
    /// <summary>
    /// Resultado vacío: ninguna fuente respondió.
    /// </summary>
    public static DataSourceResult Vacio()
        => new(null, Array.Empty<ComprobanteEstandar>(), false);
}
