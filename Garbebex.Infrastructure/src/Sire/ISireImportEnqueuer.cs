namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Encolamiento de jobs de import RCE en Redis. Abstraído para que el test integration
/// pueda inyectar un fake sin levantar Redis.
///
/// <para>Spec: ``docs/specs/sire-import-jobs.md §8`` (cola Redis) + ADR-006.</para>
/// </summary>
public interface ISireImportEnqueuer
{
    /// <summary>
    /// Encola un job pendiente de import RCE.
    /// </summary>
    /// <param name="empresaId">UUID de la empresa.</param>
    /// <param name="periodo">Periodo SIRE.</param>
    /// <param name="ct">Cancelación cooperativa.</param>
    /// <returns>El id del job encolado.</returns>
    Task<Guid> EnqueueRceImportAsync(
        Guid empresaId,
        string periodo,
        CancellationToken ct);
}
