/*
 * Reads and upserts the single stored vault configuration row; GetAsync's result is nullable.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface IVaultConfigRepository
{
    Task<VaultConfig?> GetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Single-row upsert (id=1).
    /// </summary>
    Task UpsertAsync(VaultConfig config, CancellationToken cancellationToken);
}
