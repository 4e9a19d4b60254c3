namespace Garbebex.Domain.Services;

/// <summary>
/// Resultado de una operación "aplicar versión cacheada de reglas a Current":
/// versión aplicada, versión anterior, ruta actual y ruta de respaldo.
/// </summary>
public sealed record RulesApplyResult(
    string AppliedVersion,
    string PreviousVersion,
    string CurrentPath,
    string BackupPath);
