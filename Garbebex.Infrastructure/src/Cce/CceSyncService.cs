namespace Garbebex.Infrastructure.Cce;

using Garbebex.Auth;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Orquesta el lado .NET de un sync CCE: vault decrypt claveSol →
/// invoca el subproceso <c>garbebex-scraper.exe cce-sync</c> vía
/// <see cref="ICceSyncRunner"/>.
///
/// <para>El subproceso downloads XMLs a un staging dir y devuelve manifest.</para>
///
/// <para>RUC nunca se pasa por CLI: viaja por env var del proceso
/// y NO se loggea crudo. SOL clave viaja por stdin.</para>
/// </summary>
public sealed class CceSyncService : ICceSyncService
{
    /// <summary>
    /// Timeout por invocación del subproceso: 5 min.
    /// Si excede, el subproceso se mata y se reporta InvalidOutput (9).
    /// </summary>
    private static readonly TimeSpan SubprocessTimeout = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICceSyncRunner _syncRunner;
    private readonly ILogger<CceSyncService> _logger;

    public CceSyncService(
        IServiceScopeFactory scopeFactory,
        ICceSyncRunner syncRunner,
        ILogger<CceSyncService> logger)
    {
        _scopeFactory = scopeFactory;
        _syncRunner = syncRunner;
        _logger = logger;
    }

    public async Task<CceSyncResult> SyncAsync(
        Guid empresaId,
        string tiposCsv,
        string periodosCsv,
        string stagingDir,
        CancellationToken ct)
    {
        // A fresh scope per call supplies the scoped vault and repository and is always disposed,
        // even when the lookup throws.
        var scope = _scopeFactory.CreateAsyncScope();
        try
        {
            var vault = scope.ServiceProvider.GetRequiredService<ISolVault>();
            var credRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();

            // A missing active credential throws SolCredentialNotFoundException instead of
            // returning a result, so callers must handle both outcomes.
            var cred = await credRepo.GetActiveByEmpresaIdForVaultUseAsync(empresaId, ct).ConfigureAwait(false)
                ?? throw new SolCredentialNotFoundException(empresaId);

            _logger.LogInformation(
                "CceSyncService: iniciando sync CCE empresa={EmpresaId}", empresaId);

            // ISolVault.UseAsync entrega la clave descifrada sólo
            // dentro del callback; de aquí pasa al proceso hijo via stdin.
            var result = await vault.UseAsync(empresaId, "LOGIN_CCE", async (claveSol, innerCt) =>
            {
                // The key leaves this process only through the runner's stdin; it must not be
                // captured or stored beyond this callback.
                var subResult = await _syncRunner.RunAsync(
                    cred.Ruc, cred.UsuarioSol, claveSol, tiposCsv, periodosCsv, stagingDir,
                    SubprocessTimeout, innerCt).ConfigureAwait(false);
                return subResult;
            }, ct).ConfigureAwait(false);

            // Counts and exit code are logged per company; RUC and user are not.
            _logger.LogInformation(
                "CceSyncService: sync CCE result empresa={EmpresaId} exit={Exit} comprobantes={Total} descargados={Down}",
                empresaId, result.ExitCode, result.ComprobantesTotal, result.XmlDescargados);

            return result;
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }
}
