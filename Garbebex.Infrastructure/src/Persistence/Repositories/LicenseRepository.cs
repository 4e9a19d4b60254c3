using Garbebex.Auth.Licensing;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core-backed <see cref="ILicenseRepository"/>. The renew path wraps
/// the "mark previous as renewed" + "insert fresh license" pair in a
/// single Postgres transaction.
/// </summary>
public sealed class LicenseRepository : ILicenseRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public LicenseRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <inheritdoc />
    public Task<License?> GetActiveAsync(CancellationToken cancellationToken)
    {
        // Several active rows can exist, so the newest by CreatedAt wins; null when none is
        // active.
        return _db.Licenses
            .AsNoTracking()
            .Where(x => x.Status == "active")
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task<License?> FindByJtiAsync(string jti, CancellationToken cancellationToken)
    {
        // Blank jti throws rather than returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(jti);
        return _db.Licenses
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Jti == jti, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<License> CreateAsync(License license, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);

        // One transaction covers both the status flips and the insert, so a failure leaves the old
        // licenses active.
        IDbContextTransaction tx = await _db.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        List<License> previousActives;
        try
        {
            // Pull every currently-active row that has not been renewed
            // by a later license. In the steady state this will be at
            // most one row, but we list them all because a partial
            // cleanup from a prior failed transaction could leave more
            // than one stranded as "active".
            previousActives = await _db.Licenses
                .Where(x => x.Status == "active")
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var prev in previousActives)
            {
                prev.Status = "renewed";
                prev.UpdatedAt = _time.GetUtcNow();
                // EF's change tracker flags these rows as Modified; the
                // upcoming Add() + SaveChangesAsync will flush them in
                // the same transaction.
            }

            // The new row is built from scratch, so Status, CreatedAt and UpdatedAt from the
            // argument are ignored.
            var fresh = new License
            {
                Id = license.Id == Guid.Empty ? Guid.NewGuid() : license.Id,
                Jti = license.Jti,
                Jwt = license.Jwt,
                Plan = license.Plan,
                IssuedAt = license.IssuedAt,
                ExpiresAt = license.ExpiresAt,
                Status = "active",
                RenewedFromJti = previousActives.Count > 0
                    ? previousActives[0].Jti
                    : license.RenewedFromJti,
                CreatedAt = _time.GetUtcNow(),
                UpdatedAt = null,
            };

            _db.Licenses.Add(fresh);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // Committing after SaveChanges; if SaveChanges throws, the finally block disposes and
            // rolls back.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            return fresh;
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back.
            if (tx != null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    /// <inheritdoc />
    public async Task MarkExpiredAsync(string jti, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jti);

        // Tracked read so the status change is persisted by SaveChanges.
        var row = await _db.Licenses
            .FirstOrDefaultAsync(x => x.Jti == jti, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            // No row for this jti — idempotent no-op.
            return;
        }

        // Sets expired regardless of the current status, including renewed rows.
        row.Status = "expired";
        row.UpdatedAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
