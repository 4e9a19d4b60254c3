/*
 * Establishes a CCE login session for one company. Each call opens an async DI scope and resolves
 * the vault and the credential repository from it. It then loads the active SOL credential,
 * throwing SolCredentialNotFoundException when none is returned. The vault decrypts the SOL key
 * under purpose LOGIN_CCE and hands it, with the RUC and SOL user, to the login runner under a
 * 90-second limit. The runner's result is logged by exit code and returned unchanged.
 */
namespace Garbebex.Infrastructure.Cce;

using Garbebex.Auth;
using Garbebex.Auth.Vault.Exceptions;

using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;

/// <summary>
/// <see cref="ICceSessionService"/> implementation que orquesta el subproceso
/// <c>garbebex-scraper.exe cce-login</c> vía <see cref="ICceLoginRunner"/>,
/// fetching la clave SOL desde <see cref="ISolVault.UseAsync{T}"/> con
/// purpose <c>LOGIN_CCE</c>.
/// </summary>
public sealed class CceSessionService : ICceSessionService
{
    /// <summary>
    /// Timeout por subprocess invocation: 90s.
    /// </summary>
    private static readonly TimeSpan SubprocessTimeout = TimeSpan.FromSeconds(90);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICceLoginRunner _loginRunner;
    private readonly ILogger<CceSessionService> _logger;

    public CceSessionService(
        IServiceScopeFactory scopeFactory,
        ICceLoginRunner loginRunner,
        ILogger<CceSessionService> logger)
    {
        _scopeFactory = scopeFactory;
        _loginRunner = loginRunner;
        _logger = logger;
    }

    public async Task<CceLoginResult> EstablishSessionAsync(Guid empresaId, CancellationToken ct)
    {
        // The scope lives only for this call, and the finally block disposes it on success and on
        // any exception.
        var scope = _scopeFactory.CreateAsyncScope();
        try
        {
            var vault = scope.ServiceProvider.GetRequiredService<ISolVault>();
            var credRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();

            var cred = await credRepo.GetActiveByEmpresaIdForVaultUseAsync(empresaId, ct).ConfigureAwait(false)
                ?? throw new SolCredentialNotFoundException(empresaId);

            _logger.LogInformation(
                "CceSessionService: iniciando login CCE empresa={EmpresaId}", empresaId);

            // ISolVault.UseAsync entrega la clave descifrada sólo dentro del callback.
            var result = await vault.UseAsync(empresaId, "LOGIN_CCE", async (claveSol, innerCt) =>
            {
                // The decrypted key exists only inside this callback; innerCt is the token the
                // vault passes in, not ct itself.
                var subResult = await _loginRunner.RunAsync(
                    cred.Ruc, cred.UsuarioSol, claveSol, SubprocessTimeout, innerCt)
                    .ConfigureAwait(false);
                return subResult;
            }, ct).ConfigureAwait(false);

            // Only the company id and exit code are logged, never the RUC, user or key.
            _logger.LogInformation(
                "CceSessionService: login CCE result empresa={EmpresaId} exit={Exit}",
                empresaId, result.ExitCode);

            return result;
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }
}
