using Garbebex.Infrastructure.Sunat;

namespace Garbebex.Infrastructure.Sunat;

/// <summary>
/// Repository para la cache de consultas SUNAT RUC.
///
/// <para>Spec: <c>docs/specs/sunat-ruc-consulta.md §3.2</c> + ADR-009 §3.</para>
/// </summary>
public interface ISunatRucCacheRepo
{
    /// <summary>
    /// Devuelve la cache entry fresh o null si no existe o ya expiró.
    ///
    /// <para>Spec §F4.δ (1).</para>
    /// </summary>
    Task<SunatRucCacheEntity?> GetAsync(string ruc, CancellationToken ct);

    /// <summary>
    /// Inserta o actualiza la cache entry.
    /// </summary>
    Task UpsertAsync(SunatRucCacheEntity entity, CancellationToken ct);

    /// <summary>Borra la fila. Spec §F4.δ (2) — fuerza re-scrape en el próximo lookup.</summary>
    Task InvalidateAsync(string ruc, CancellationToken ct);
}
