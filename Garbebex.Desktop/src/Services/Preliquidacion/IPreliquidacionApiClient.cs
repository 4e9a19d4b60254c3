/*
 * Contract for a company's monthly preliquidation, keyed by a period string: calculate it, fetch
 * the stored result, or fetch its events, each wrapped in a typed API result.
 */
using Garbebex.Desktop.Models.Preliquidacion;

namespace Garbebex.Desktop.Services.Preliquidacion;

/// <summary>
/// Cliente de la preliquidacion mensual.
/// </summary>
public interface IPreliquidacionApiClient
{
    /// <summary>
    /// Only calculation takes the force flag; the two fetch calls take no such option.
    /// </summary>
    Task<GarbebexApiResult<PreliquidacionDto>> CalcularAsync(
        Guid empresaId,
        string periodo,
        bool force,
        CancellationToken ct);

    Task<GarbebexApiResult<PreliquidacionDto>> ObtenerAsync(
        Guid empresaId,
        string periodo,
        CancellationToken ct);

    Task<GarbebexApiResult<PreliquidacionEventsResponse>> ObtenerEventosAsync(
        Guid empresaId,
        string periodo,
        CancellationToken ct);
}
