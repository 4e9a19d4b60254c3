/*
 * Persists unlock challenges: CreateAsync inserts one with Id and CreatedAt defaulted,
 * FindByIdAsync reads it untracked, and UpdateStatusAsync writes back a changed status. Because
 * the read is untracked, status changes must go through UpdateStatusAsync, which reloads the
 * tracked row by Id and copies the new values onto it.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// Implementación EF Core de <see cref="IVaultUnlockChallengeRepository"/>
/// sobre <c>garbebex_core.vault_unlock_challenge</c>.
/// </summary>
public sealed class VaultUnlockChallengeRepository : IVaultUnlockChallengeRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public VaultUnlockChallengeRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public async Task<VaultUnlockChallenge> CreateAsync(VaultUnlockChallenge challenge, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(challenge);

        // Id and CreatedAt are filled only when left at their defaults. Values set by the caller
        // are kept, and the same instance is returned.
        if (challenge.Id == Guid.Empty)
        {
            typeof(VaultUnlockChallenge).GetProperty(nameof(VaultUnlockChallenge.Id))!.SetValue(challenge, Guid.NewGuid());
        }
        if (challenge.CreatedAt == default)
        {
            typeof(VaultUnlockChallenge).GetProperty(nameof(VaultUnlockChallenge.CreatedAt))!.SetValue(challenge, _time.GetUtcNow());
        }

        _db.VaultUnlockChallenges.Add(challenge);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return challenge;
    }

    public Task<VaultUnlockChallenge?> FindByIdAsync(Guid id, CancellationToken cancellationToken)
        => _db.VaultUnlockChallenges.AsNoTracking()
              .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

    public async Task UpdateStatusAsync(VaultUnlockChallenge challenge, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(challenge);

        // A challenge whose Id is not stored raises InvalidOperationException instead of being
        // inserted.
        var existente = await _db.VaultUnlockChallenges
            .FirstOrDefaultAsync(c => c.Id == challenge.Id, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"vault_unlock_challenge {challenge.Id} no existe — no se puede actualizar el status.");

        // Only Status and VerifiedAt are copied; any other change on the passed object, such as
        // CreatedAt, is not saved.
        existente.Status     = challenge.Status;
        existente.VerifiedAt = challenge.VerifiedAt;

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
