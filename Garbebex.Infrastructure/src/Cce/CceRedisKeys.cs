using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbebex.Infrastructure.Cce;

/// <summary>
/// Claves Redis del CCE: <c>garbebex:cce:jobs</c>. Spec:
/// ``docs/specs/cce-import.md §"Cola Redis"`` y el ADR
/// ``04-decisiones/008-cce-import-pipeline.md §3``.
///
/// <para>Versionamiento forward-compat del payload del job: el campo <c>ContractVersion</c>
/// arranca en 1; si la estructura cambia se bumpea y el reader Worker decide si
/// procesa o rechaza con <c>version_unsupported</c>.</para>
/// </summary>
public static class CceRedisKeys
{
    /// <summary>Cola de jobs encolados por el Python start_import; consumida por Worker.</summary>
    public const string Jobs = "garbebex:cce:jobs";

    /// <summary>Aggregate de <c>ingest_summary</c> por job.</summary>
    public const string Results = "garbebex:cce:results";

    /// <summary>Progreso del job (counter incremental).</summary>
    public const string Progress = "garbebex:cce:progress";

    /// <summary>Versión del contrato del job payload — bumpear si el shape cambia
    /// para que el Worker pueda rechazar payloads de versión desconocida sin procesar.</summary>
    public const int ContractVersion = 1;
}
