namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Helper de lock distribuido por <c>(empresa_id, periodo, libro)</c> sobre Redis
/// (ADR-007 §3 + spec ``docs/specs/sire-import-jobs.md §11``).
///
/// <para>Patrón: <c>SET ... NX EX</c>. El NX garantiza single-writer, el EX garantiza
/// auto-unlock si el Worker crashea sin llamar <see cref="ReleaseAsync"/>.</para>
///
/// <para>Modelado como interfaz para poder substituir en tests unitarios con un fake
/// in-memory.</para>
/// </summary>
public interface ISireImportLock
{
    /// <summary>
    /// Intenta tomar el lock. Devuelve <c>true</c> si el lock
    /// fue tomado, <c>false</c> si ya estaba tomado por otro job en curso.
    /// </summary>
    /// <param name="empresaId">Empresa.</param>
    /// <param name="periodo">Periodo SIRE.</param>
    /// <param name="libro">Libro SIRE.</param>
    /// <param name="token">Token único del job (típicamente el job-id GUID string).
    /// El release compara contra este token antes de borrar — evita que un job viejo
    /// libere el lock de uno nuevo que tomó el mismo slot tras TTL-expiry.</param>
    /// <param name="ct">Token de cancelación.</param>
    /// <returns>true si tomó el lock; false si ya estaba tomado.</returns>
    Task<bool> TryAcquireAsync(
        Guid empresaId,
        string periodo,
        string libro,
        string token,
        CancellationToken ct);

    /// <summary>
    /// Libera el lock si y sólo si el valor actual coincide con <paramref name="token"/>.
    /// Si el lock expiró por TTL y otro job lo tomó, no se borra.
    /// </summary>
    /// <param name="empresaId">Empresa.</param>
    /// <param name="periodo">Periodo SIRE.</param>
    /// <param name="libro">Libro SIRE.</param>
    /// <param name="token">Token esperado del lock (mismo ``token`` pasado a
    /// <see cref="TryAcquireAsync"/>).</param>
    /// <param name="ct">Token de cancelación.</param>
    /// <returns>true si liberó; false si el lock ya no tenía ese token (TTL-expired) o no existía.</returns>
    Task<bool> ReleaseAsync(
        Guid empresaId,
        string periodo,
        string libro,
        string token,
        CancellationToken ct);
}
