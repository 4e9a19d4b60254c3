/*
 * Stores and queries the mobile devices registered to each user through the EF Core context.
 * Lookups, lists and counts run without tracking. CreateAsync fills a missing Id or CreatedAt from
 * a new Guid and the injected TimeProvider before inserting. UpdatePushTokenAsync loads the row
 * tracked so that its changes are saved, and it requires the device to belong to the given user.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core-backed <see cref="IMobileDeviceRepository"/>. Reads go on
/// the no-tracking path; the push-token update uses a tracked read.
/// </summary>
public sealed class MobileDeviceRepository : IMobileDeviceRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public MobileDeviceRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <inheritdoc />
    public Task<MobileDevice?> FindByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return _db.MobileDevices
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MobileDevice>> ListByUserAsync(
        Guid userId, CancellationToken cancellationToken)
    {
        // The most recently created device comes first.
        var list = await _db.MobileDevices
            .AsNoTracking()
            .Where(d => d.UserId == userId)
            .OrderByDescending(d => d.CreatedAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return list;
    }

    /// <inheritdoc />
    public async Task CreateAsync(MobileDevice device, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Only an unset Id (Guid.Empty) or a default CreatedAt is filled in; values the caller
        // supplies are kept as given.
        if (device.Id == Guid.Empty)
        {
            typeof(MobileDevice)
                .GetProperty(nameof(MobileDevice.Id))!
                .SetValue(device, Guid.NewGuid());
        }
        if (device.CreatedAt == default)
        {
            typeof(MobileDevice)
                .GetProperty(nameof(MobileDevice.CreatedAt))!
                .SetValue(device, _time.GetUtcNow());
        }

        _db.MobileDevices.Add(device);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<int> CountByUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Counts every device row for the user, with no filter on activity or push token.
        return _db.MobileDevices
            .CountAsync(d => d.UserId == userId, cancellationToken);
    }

    /// <inheritdoc />
    public Task<MobileDevice?> FindByUserAndPublicKeyAsync(
        Guid userId,
        string publicKey,
        CancellationToken cancellationToken)
    {
        // Matches on the user and the public key together, so the same key under another user is
        // not found; returns null when nothing matches.
        return _db.MobileDevices
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.UserId == userId && d.PublicKey == publicKey,
                                 cancellationToken);
    }

    /// <inheritdoc />
    public Task<int> CountTotalAsync(CancellationToken cancellationToken)
    {
        // Counts devices across all users.
        return _db.MobileDevices
            .CountAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> UpdatePushTokenAsync(
        Guid deviceId,
        Guid userId,
        string pushToken,
        CancellationToken cancellationToken)
    {
        // Tracked read; we mutate the column + bump LastActiveAt then
        // SaveChanges. The userId filter is the IDOR guard: a caller
        // must not be able to overwrite ANOTHER user's token.
        var device = await _db.MobileDevices
            .FirstOrDefaultAsync(d => d.Id == deviceId && d.UserId == userId,
                                 cancellationToken)
            .ConfigureAwait(false);
        // False covers both an unknown device id and a device owned by a different user, and the
        // caller cannot tell which.
        if (device is null) return false;

        // A null, empty or whitespace-only token clears the column to null. Otherwise surrounding
        // whitespace is trimmed, so "  abc " is stored as "abc".
        device.PushToken = string.IsNullOrWhiteSpace(pushToken)
            ? null
            : pushToken.Trim();
        // LastActiveAt is refreshed on every successful call, including one that clears the token.
        device.LastActiveAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
