namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Publica eventos de cambio de estado de los jobs SIRE.
///
/// <para>Spec: ``docs/specs/sire-import-jobs.md §22``.</para>
/// </summary>
public interface ISireEventPublisher
{
    /// <summary>
    /// Notifica al consumer que un transition de state se commiteó.
    /// </summary>
    /// <param name="empresaId">Empresa dueña del job.</param>
    /// <param name="jobId">Identificador del job.</param>
    /// <param name="libro">Libro SIRE del job.</param>
    /// <param name="periodo">Periodo SIRE.</param>
    /// <param name="fromState">Estado previo.</param>
    /// <param name="toState">Estado al que se transitó.</param>
    /// <param name="ct">Token de cancelación.</param>
    Task PublishJobStateChangedAsync(
        Guid empresaId,
        string jobId,
        string libro,
        string periodo,
        string fromState,
        string toState,
        CancellationToken ct);
}
