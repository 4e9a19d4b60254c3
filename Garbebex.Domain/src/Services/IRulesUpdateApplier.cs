namespace Garbebex.Domain.Services;

/// <summary>
/// Valida (Ed25519 Y SHA256 de cada regla contra su hash declarado) y aplica un
/// paquete staged respaldando la versión vigente: el
/// backup es un <b>directorio</b> <c>vigentes-backup-{ts}</c> con todas las reglas de la versión anterior.
/// Invariante estricto: ningún artefacto inválido se
/// aplica — ante cualquier fallo el backup se restaura. La atomicidad de la
/// activación entre múltiples reglas en curso del proceso se materializa porque
/// <see cref="IRulesEngine.ReloadAsync"/> reemplaza el store completo por swap de referencia.
/// </summary>
public interface IRulesUpdateApplier
{
    /// <summary>Aplica el staging sobre el vigente. Ante cualquier fallo restaura el backup y lanza.</summary>
    Task<RulesApplyResult> ApplyAsync(string stagingPath, string currentPath, CancellationToken ct);
}
