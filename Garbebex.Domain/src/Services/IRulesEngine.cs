using Garbebex.Domain.Services.Rules;

namespace Garbebex.Domain.Services;

/// <summary>
/// Contrato canónico del motor de reglas (AI-4). El motor carga todas las reglas
/// de <c>docs/reglas/vigentes/*.json</c> en memoria al iniciar, expone
/// <c>GetRule</c> <b>sin</b> I/O y preserva la última
/// versión válida si una recarga falla. El recompute de preliquidaciones al
/// cambiar la versión del SHA256SUMS no se hace aquí.
/// </summary>
public interface IRulesEngine
{
    /// <summary>Versión vigente (de <c>SHA256SUMS._meta.version</c>). Vacía si aún no se aplicó nada.</summary>
    string CurrentVersion { get; }

    /// <summary>Momento en que se aplicó la versión vigente (null si ninguna).</summary>
    DateTimeOffset? AppliedAt { get; }

    /// <summary>Obtiene una tasa/valor por clave pública (sin I/O).</summary>
    RuleValue GetRule(string ruleKey);

    /// <summary>Carga y valida todas las reglas del directorio en un store temporal; activa solo si es válido.</summary>
    Task ReloadAsync(string rulesDirectory, CancellationToken ct);

    /// <summary>Solo valida el directorio sin activar nada (usado por el workflow de verificación y la API).</summary>
    Task ValidateAsync(string rulesDirectory, CancellationToken ct);

    /// <summary>Ejecuta el health check de integridad: SHA256SUMS completo + JSON parseable.</summary>
    RulesHealthSample RunHealthCheck();
}
