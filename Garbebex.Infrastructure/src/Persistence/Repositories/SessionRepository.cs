/*
 * Persists login sessions through the EF Core context and takes every timestamp from the injected
 * TimeProvider. Reads use untracked queries. The revoke and slide methods load tracked rows,
 * change them and save, so edits made to an object returned by FindByIdAsync are not written by
 * this class. Revocation only sets RevokedAt, and none of these methods removes a row.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

public sealed class SessionRepository : ISessionRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public SessionRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public Task<Session?> FindByIdAsync(Guid id, CancellationToken cancellationToken)
        => _db.Sessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

    /// <summary>
    /// Fills an Id left at its default with a new Guid, and a default CreatedAt with the current
    /// UTC time, so callers may omit both; values already set are kept. The properties are written
    /// through reflection, and the instance passed in is the one returned.
    /// </summary>
    public async Task<Session> CreateAsync(Session session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (session.Id == Guid.Empty)
        {
            typeof(Session).GetProperty(nameof(Session.Id))!.SetValue(session, Guid.NewGuid());
        }
        if (session.CreatedAt == default)
        {
            typeof(Session).GetProperty(nameof(Session.CreatedAt))!.SetValue(session, _time.GetUtcNow());
        }

        _db.Sessions.Add(session);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return session;
    }

    public async Task RevokeAsync(Guid id, CancellationToken cancellationToken)
    {
        // Loaded with tracking so that setting RevokedAt below is detected by SaveChangesAsync.
        var fila = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == id, cancellationToken).ConfigureAwait(false);
        if (fila is null) return;          // sin-revocar silencioso; el caller decide si lo trata como error.
        if (fila.RevokedAt is not null) return;   // ya estaba revocada — idempotente.

        fila.RevokedAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only sessions not yet revoked are loaded, so already revoked rows keep their first timestamp
    /// and are not counted. For example, three sessions of which one is revoked give a return value
    /// of 2, all written in one SaveChangesAsync.
    /// </summary>
    public async Task<int> RevokeAllForUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Read once so every session revoked by this call carries the same timestamp.
        var ahora = _time.GetUtcNow();
        var activas = await _db.Sessions
            .Where(s => s.UserId == userId && s.RevokedAt == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (activas.Count == 0) return 0;

        foreach (var fila in activas)
        {
            fila.RevokedAt = ahora;
        }
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return activas.Count;
    }

    public async Task<Session> SlideExpirationAsync(Guid sessionId, TimeSpan newExpiration, CancellationToken cancellationToken)
    {
        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"No existe la session {sessionId}. SlideExpirationAsync requiere una session previamente creada.");

        var ahora = _time.GetUtcNow();
        // The new expiry counts from now, not from the old ExpiresAt: a 30-minute span applied at
        // 10:00 gives 10:30 whatever the previous value was. A negative span yields an ExpiresAt
        // in the past.
        session.ExpiresAt = ahora.Add(newExpiration);
        session.LastSeenAt = ahora;

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return session;
    }
}
