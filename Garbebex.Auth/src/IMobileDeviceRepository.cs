using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

/// <summary>
/// Persistence contract for mobile devices bound to a user.
/// Implementations live in Garbebex.Infrastructure (Fowler Repository pattern;
/// callers in Garbebex.Auth + Garbebex.Host depend only on this contract).
/// </summary>
public interface IMobileDeviceRepository
{
    /// <summary>
    /// Lookup by device id alone, with no user scoping; callers acting for a user must check
    /// ownership themselves.
    /// </summary>
    Task<MobileDevice?> FindByIdAsync(Guid id, CancellationToken cancellationToken);

    Task<IReadOnlyList<MobileDevice>> ListByUserAsync(Guid userId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns no entity, so callers keep the instance they passed in.
    /// </summary>
    Task CreateAsync(MobileDevice device, CancellationToken cancellationToken);

    /// <summary>
    /// A per-user count; CountTotalAsync below counts devices across every user.
    /// </summary>
    Task<int> CountByUserAsync(Guid userId, CancellationToken cancellationToken);

    /// <summary>
    /// Scoped by user, so the same public key registered under two users resolves separately for
    /// each.
    /// </summary>
    Task<MobileDevice?> FindByUserAndPublicKeyAsync(Guid userId, string publicKey, CancellationToken cancellationToken);

    // Push token extensions
    Task<int> CountTotalAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Update the FCM push token for a registered device.
    /// Scoped to userId to prevent cross-user push token overwrite (IDOR guard).
    /// Returns true if updated; false if device+user not found.
    /// </summary>
    Task<bool> UpdatePushTokenAsync(Guid deviceId, Guid userId, string pushToken, CancellationToken cancellationToken);
}
