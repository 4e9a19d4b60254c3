/*
 * Stores sessions by id: lookup, creation, revoking one session or all of a user's, and moving
 * expiry forward.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface ISessionRepository
{
    Task<Session?> FindByIdAsync(Guid id, CancellationToken cancellationToken);

    Task<Session> CreateAsync(Session session, CancellationToken cancellationToken);

    Task RevokeAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Works like RevokeAsync but is keyed by user instead of session id, and returns an int.
    /// </summary>
    Task<int> RevokeAllForUserAsync(Guid userId, CancellationToken cancellationToken);

    /// <summary>Mueve expires_at hacia adelante.</summary>
    Task<Session?> SlideExpirationAsync(Guid sessionId, TimeSpan newExpiration, CancellationToken cancellationToken);
}
