/*
 * Stores and queries two-factor auth challenges through the EF Core context, and uses the injected
 * TimeProvider only to stamp CreatedAt on insert. A challenge counts as pending while its
 * ExpiresAt is after the given time and it has neither ApprovedAt nor RejectedAt. The list and
 * count methods filter on that test. The two TryMark methods accept only a challenge that is not
 * yet approved or rejected, so after one of them saves, both return false for that id.
 */
using Garbebex.Auth.TwoFactor;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core-backed <see cref="IAuthChallengeRepository"/>.
/// </summary>
public sealed class AuthChallengeRepository : IAuthChallengeRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public AuthChallengeRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>
    /// Fills a missing Id or CreatedAt before inserting, and returns the same instance with those
    /// values in place once the insert is saved.
    /// </summary>
    public async Task<AuthChallenge> CreateAsync(AuthChallenge challenge, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(challenge);

        if (challenge.Id == Guid.Empty)
        {
            typeof(AuthChallenge)
                .GetProperty(nameof(AuthChallenge.Id))!
                .SetValue(challenge, Guid.NewGuid());
        }
        // default for DateTimeOffset is the zero value, so only an unset CreatedAt gets the
        // current UTC time from the injected clock; a caller-supplied time is kept.
        if (challenge.CreatedAt == default)
        {
            typeof(AuthChallenge)
                .GetProperty(nameof(AuthChallenge.CreatedAt))!
                .SetValue(challenge, _time.GetUtcNow());
        }

        _db.AuthChallenges.Add(challenge);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return challenge;
    }

    /// <summary>
    /// This is an untracked read that returns null when no row has this id, so edits to the
    /// returned object are not saved by a later SaveChanges.
    /// </summary>
    public Task<AuthChallenge?> FindByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return _db.AuthChallenges
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
    }

    public async Task<IReadOnlyList<AuthChallenge>> ListPendingByUserAsync(
        Guid userId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // ExpiresAt must be strictly after now, so a challenge whose ExpiresAt equals now is left
        // out; the newest challenge comes first.
        var rows = await _db.AuthChallenges
            .AsNoTracking()
            .Where(c => c.UserId == userId &&
                        c.ExpiresAt > now &&
                        c.ApprovedAt == null &&
                        c.RejectedAt == null)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows;
    }

    public async Task<bool> TryMarkApprovedAsync(
        Guid challengeId,
        Guid signedByDevice,
        string signature,
        DateTimeOffset approvedAt,
        CancellationToken cancellationToken)
    {
        // This is a tracked read so the assignments below are saved. The filter makes an already
        // approved or rejected challenge look missing, which returns false instead of overwriting
        // the earlier decision.
        var ct = await _db.AuthChallenges
            .FirstOrDefaultAsync(c => c.Id == challengeId && c.ApprovedAt == null && c.RejectedAt == null,
                               cancellationToken)
            .ConfigureAwait(false);
        if (ct is null) return false;
        ct.ApprovedAt = approvedAt;
        ct.SignedByDevice = signedByDevice;
        ct.Signature = signature;
        // The call succeeds only if SaveChanges reports at least one written row.
        var affected = await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return affected > 0;
    }

    public async Task<bool> TryMarkRejectedAsync(
        Guid challengeId,
        Guid signedByDevice,
        string signature,
        DateTimeOffset rejectedAt,
        CancellationToken cancellationToken)
    {
        // Works the same way as TryMarkApprovedAsync but stamps RejectedAt, so a challenge ends
        // with at most one of the two timestamps set by these methods.
        var ct = await _db.AuthChallenges
            .FirstOrDefaultAsync(c => c.Id == challengeId && c.ApprovedAt == null && c.RejectedAt == null,
                               cancellationToken)
            .ConfigureAwait(false);
        if (ct is null) return false;
        ct.RejectedAt = rejectedAt;
        ct.SignedByDevice = signedByDevice;
        ct.Signature = signature;
        var affected = await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return affected > 0;
    }

    public async Task<int> DeleteExpiredOlderThanAsync(DateTimeOffset olderThan, CancellationToken cancellationToken)
    {
        // Deletes every row whose ExpiresAt is before the cutoff, whatever its approval state, in
        // one save. It returns 0 without saving when none match, and otherwise the number of rows
        // loaded for removal.
        var expired = await _db.AuthChallenges
            .Where(c => c.ExpiresAt < olderThan)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (expired.Count == 0) return 0;
        _db.AuthChallenges.RemoveRange(expired);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return expired.Count;
    }

    public Task<int> CountPendingAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Counts pending challenges across all users with the same test as ListPendingByUserAsync,
        // except for the user filter.
        return _db.AuthChallenges
            .CountAsync(c => c.ExpiresAt > now && c.ApprovedAt == null && c.RejectedAt == null,
                        cancellationToken);
    }
}
