using Garbebex.Auth;
using Garbebex.Auth.Exceptions;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core-backed <see cref="IEmpresaRepository"/>. Maps the unique
/// index on <see cref="Empresa.Ruc"/> violation onto
/// <see cref="DuplicateRucException"/> via <c>catch</c> on
/// <see cref="DbUpdateException"/>.
/// </summary>
public sealed class EmpresaRepository : IEmpresaRepository
{
    // PostgreSQL SQLSTATE 23505 — unique_violation. Identifies the
    // RUC dedupe case without coupling to the constraint name.
    private const string PgUniqueViolationSqlState = "23505";

    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public EmpresaRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <inheritdoc />
    public Task<Empresa?> GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return _db.Empresas
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
    }

    /// <inheritdoc />
    public Task<Empresa?> GetByRucAsync(string ruc, CancellationToken cancellationToken)
    {
        // Null, empty or blank RUC returns null without querying the database.
        if (string.IsNullOrWhiteSpace(ruc)) return Task.FromResult<Empresa?>(null);
        return _db.Empresas
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Ruc == ruc, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Empresa> CreateAsync(Empresa empresa, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(empresa);

        // EF tracks the entity by default (we don't AsNoTracking the
        // SaveChanges here): the unique-violation path needs the
        // tracked row in order to DetachEntity and let the caller
        // re-throw cleanly. The downstream GetByRucAsync uses
        // AsNoTracking so the catch handler does not pollute the
        // change tracker.
        if (empresa.Id == Guid.Empty)
        {
            // Assigns Id and CreatedAt only when unset, leaving caller values in place.
            typeof(Empresa)
                .GetProperty(nameof(Empresa.Id))!
                .SetValue(empresa, Guid.NewGuid());
        }
        if (empresa.CreatedAt == default)
        {
            typeof(Empresa)
                .GetProperty(nameof(Empresa.CreatedAt))!
                .SetValue(empresa, _time.GetUtcNow());
        }

        // The entity stays tracked in Added state until SaveChanges succeeds or the catch detaches
        // it.
        _db.Empresas.Add(empresa);
        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // Detach the offending row so the caller's subsequent
            // GetByRucAsync (or the dispatcher's response) does not
            // see a dangling tracked entity in Added state.
            _db.Entry(empresa).State = EntityState.Detached;
            // Only the unique violation is translated; other DbUpdateExceptions propagate
            // unchanged.
            throw new DuplicateRucException(empresa.Ruc, ex);
        }

        return empresa;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Empresa>> ListByOwnerAsync(
        Guid ownerUserId, CancellationToken cancellationToken)
    {
        // Ordered oldest first; an owner with no companies gets an empty list.
        var list = await _db.Empresas
            .AsNoTracking()
            .Where(e => e.OwnerUserId == ownerUserId)
            .OrderBy(e => e.CreatedAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return list;
    }

    /// <inheritdoc />
    public async Task UpdateAsync(Empresa empresa, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        // UpdatedAt is always overwritten with the clock here, whatever the caller set.
        empresa.UpdatedAt = _time.GetUtcNow();
        // Update marks every property as modified, so the whole row is written, not just changed
        // columns.
        _db.Empresas.Update(empresa);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool IsUniqueViolation(DbUpdateException ex)
    {
        // SqlState lives on the inner Npgsql exception. EF wraps it
        // before rethrowing — surface it to the caller through the
        // standard PostgreSQL code rather than coupling to the
        // index name.
        if (ex.InnerException is Npgsql.PostgresException pg)
        {
            return pg.SqlState == PgUniqueViolationSqlState;
        }
        return false;
    }
}
