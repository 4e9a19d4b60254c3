namespace Garbebex.Infrastructure.Cce;

/// <summary>
/// Encolamiento de jobs del scraping CCE en <see cref="CceRedisKeys.Jobs"/>.
///
/// <para>Spec: ``docs/specs/cce-import.md §"Cola Redis"`` + ADR-008 §3.</para>
/// </summary>
public interface ICceImportEnqueuer
{
    /// <summary>
    /// Encola un job pendiente en <see cref="CceRedisKeys.Jobs"/>.
    /// </summary>
    /// <param name="empresaId">UUID de la empresa.</param>
    /// <param name="periodoInicio">Inicio del rango SUNAT a scrapear.</param>
    /// <param name="periodoFin">Fin inclusivo del rango a scrapear.</param>
    /// <param name="ct">Cancelación cooperativa.</param>
    /// <returns>El id del job encolado.</returns>
    Task<Guid> EnqueueAsync(
        Guid empresaId,
        DateOnly periodoInicio,
        DateOnly periodoFin,
        CancellationToken ct);
}
