/*
 * Manages time-bounded grants that link a user to an empresa with a role, looked up by the user
 * and empresa pair. A grant counts as active when ValidFrom is at or before now and ValidUntil is
 * null or after now. Revoking ends the window instead of deleting the row, and granting again can
 * reopen it.
 */
using Garbebex.Auth;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

public sealed class UserEmpresaAccessRepository : IUserEmpresaAccessRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public UserEmpresaAccessRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public async Task<IReadOnlyList<UserEmpresaAccess>> GetActiveAccessForUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        // The end bound is exclusive: a row whose ValidUntil equals now is already left out, which
        // is why RevokeAsync setting ValidUntil to now drops it from this list at once. A
        // ValidFrom in the future likewise hides the row until that instant.
        var filas = await _db.UserEmpresaAccesses
            .AsNoTracking()
            .Where(a => a.UserId == userId
                     && a.ValidFrom <= now
                     && (a.ValidUntil == null || a.ValidUntil > now))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return filas;
    }

    public async Task GrantAsync(Guid userId, Guid empresaId, UserRole role,
        DateTimeOffset validFrom, DateTimeOffset? validUntil, CancellationToken cancellationToken)
    {
        var existente = await _db.UserEmpresaAccesses
            .FirstOrDefaultAsync(a => a.UserId == userId && a.EmpresaId == empresaId, cancellationToken)
            .ConfigureAwait(false);

        if (existente is null)
        {
            // CreatedAt comes from the clock, not from validFrom.
            _db.UserEmpresaAccesses.Add(new UserEmpresaAccess
            {
                UserId    = userId,
                EmpresaId = empresaId,
                Role      = role,
                ValidFrom = validFrom,
                ValidUntil = validUntil,
                CreatedAt = _time.GetUtcNow()
            });
        }
        else
        {
            // An existing grant keeps its ValidFrom and CreatedAt, and only Role and ValidUntil
            // change. A grant revoked earlier is therefore active again when validUntil is null or
            // later than now.
            existente.Role       = role;
            existente.ValidUntil = validUntil;
        }

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RevokeAsync(Guid userId, Guid empresaId, CancellationToken cancellationToken)
    {
        var existente = await _db.UserEmpresaAccesses
            .FirstOrDefaultAsync(a => a.UserId == userId && a.EmpresaId == empresaId, cancellationToken)
            .ConfigureAwait(false);
        // A missing pair returns without error.
        if (existente is null) return;

        existente.ValidUntil = _time.GetUtcNow(); // expira ahora — soft-delete temporal.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
