/*
 * Caches one SIRE OAuth token per company in memory and fetches a new one when the cached token is
 * missing or within a minute of expiry. A fetch reads API client credentials from the vault, then,
 * inside the vault's SOL password callback, loads the active credential's RUC and SOL user and
 * calls the OAuth client. InvalidateAsync drops a company's entry so the next call fetches again.
 */
using System.Collections.Concurrent;
using Garbebex.Auth;
using Garbebex.Auth.Vault;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Token SIRE por empresa, cacheado en memoria y renovado un minuto antes de vencer. Se obtiene con
/// las credenciales del vault: cliente API (<see cref="ISolVault.GetApiCredentialsAsync"/>) y clave
/// SOL (<see cref="ISolVault.UseAsync{T}"/> con <see cref="SolOperation.QUERY_SIRE"/>).
/// </summary>
public sealed class SireTokenService : ISireTokenService
{
    /// <summary>
    /// Example: a token obtained at 10:00 with ExpiresInSeconds 3600 is reused only while the
    /// current time is before 10:59.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly ISolVault _vault;
    private readonly ISunatOAuth2Client _oauth;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<Guid, SireTokenInfo> _cache = new();

    public SireTokenService(ISolVault vault, ISunatOAuth2Client oauth, IServiceScopeFactory scopeFactory, TimeProvider timeProvider)
    {
        _vault = vault;
        _oauth = oauth;
        _scopeFactory = scopeFactory;
        _timeProvider = timeProvider;
    }

    public async Task<SireTokenInfo> GetTokenAsync(Guid empresaId, CancellationToken cancellationToken)
    {
        // Time comes from the injected TimeProvider, so tests can move the clock to force a
        // refresh.
        if (_cache.TryGetValue(empresaId, out var cached)
            && cached.ObtainedAt.AddSeconds(cached.ExpiresInSeconds) - RefreshMargin > _timeProvider.GetUtcNow())
        {
            return cached;
        }

        // Missing API credentials throw here, before the vault is asked for the SOL password.
        var api = await _vault.GetApiCredentialsAsync(empresaId, cancellationToken).ConfigureAwait(false)
            ?? throw new SolCredentialNotFoundException(empresaId);

        var token = await _vault.UseAsync(empresaId, SolOperation.QUERY_SIRE, async (claveSol, ct) =>
        {
            // The repository comes from a scope created and disposed inside this callback, so it
            // does not outlive the call.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var credential = await scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>()
                .GetActiveByEmpresaIdForVaultUseAsync(empresaId, ct).ConfigureAwait(false)
                ?? throw new SolCredentialNotFoundException(empresaId);
            return await _oauth.GetTokenAsync(credential.Ruc, credential.UsuarioSol, claveSol, api.ClientId, api.ClientSecret, ct)
                .ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        // Two concurrent misses for one company can both fetch, and the later write replaces the
        // earlier token.
        _cache[empresaId] = token;
        return token;
    }

    public Task InvalidateAsync(Guid empresaId, CancellationToken cancellationToken)
    {
        _cache.TryRemove(empresaId, out _);
        return Task.CompletedTask;
    }
}
