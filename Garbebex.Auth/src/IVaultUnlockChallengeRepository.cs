/*
 * Stores vault unlock challenges: create, find by id with a nullable result, and persist a changed
 * status.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface IVaultUnlockChallengeRepository
{
    Task<VaultUnlockChallenge> CreateAsync(VaultUnlockChallenge challenge, CancellationToken cancellationToken);

    Task<VaultUnlockChallenge?> FindByIdAsync(Guid id, CancellationToken cancellationToken);

    Task UpdateStatusAsync(VaultUnlockChallenge challenge, CancellationToken cancellationToken);
}
