using Garbebex.Infrastructure.Sunat;

namespace Garbebex.Infrastructure.Sunat;

/// <summary>
/// Cliente del SUNAT Consulta RUC.
///
/// <para>Spec: <c>docs/specs/sunat-ruc-consulta.md §4.2</c>.</para>
/// </summary>
public interface ISunatRucService
{
    /// <summary>
    /// Busca el RUC en SUNAT (cache hit; fresh fetch si
    /// <paramref name="force"/> o cache missed/stale).
    ///
    /// <para>Spec §F4.δ (1)(2)(3).</para>
    /// </summary>
    /// <param name="ruc">11 dígitos con prefijo válido (20/10/15/17).</param>
    /// <param name="force">Bypass cache y re-scrape.</param>
    /// <param name="ct">Token de cancelación.</param>
    Task<SunatRucLookupResult> LookupAsync(string ruc, bool force, CancellationToken ct);
}
