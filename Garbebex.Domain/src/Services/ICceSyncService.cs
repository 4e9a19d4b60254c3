namespace Garbebex.Domain.Services;

/// <summary>
/// Sync CCE per-RUC. Permite validar contra el CCE más reciente de la empresa.
/// </summary>
public interface ICceSyncService
{
    /// <summary>
    /// Credentials are resolved from empresaId, unlike the runner, which takes them raw.
    /// </summary>
    Task<CceSyncResult> SyncAsync(
        Guid empresaId,
        string tiposCsv,
        string periodosCsv,
        string stagingDir,
        CancellationToken ct);
}
