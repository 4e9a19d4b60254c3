namespace Garbebex.Domain.Services;

/// <summary>
/// Abstracción del subprocess CLI <c>cce-sync-cli</c> (<c>apps/cce-sync-cli/</c>) — este CS lo invoca vía <c>IProcessRunner</c>.
/// </summary>
public interface ICceSyncRunner
{
    /// <summary>
    /// Types and periods travel as comma-separated strings to the CLI. Output files land in
    /// stagingDir.
    /// </summary>
    Task<CceSyncResult> RunAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        string tiposCsv,
        string periodosCsv,
        string stagingDir,
        TimeSpan timeout,
        CancellationToken ct);
}
