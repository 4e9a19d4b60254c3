/*
 * Produces the current vault status response asynchronously, cancellable by token.
 */
namespace Garbebex.Auth.Vault;

public interface IVaultStatusProvider
{
    Task<VaultStatusResponse> GetCurrentAsync(CancellationToken cancellationToken);
}
