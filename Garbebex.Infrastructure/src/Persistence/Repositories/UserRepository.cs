/*
 * Stores user accounts, looking them up by normalized email or by Id with untracked queries and
 * writing them through the shared context. A save that breaks a PostgreSQL unique constraint is
 * turned into DuplicateEmailException after the entity is detached. AnyOwnerExistsAsync reports
 * whether an active OWNER other than SystemUserId exists.
 */
using Garbebex.Auth;
using Garbebex.Auth.Exceptions;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Garbebex.Infrastructure.Persistence.Repositories;

public sealed class UserRepository : IUserRepository
{
    /// <summary>
    /// PostgreSQL SQLSTATE for unique_violation, matched by IsUniqueViolation.
    /// </summary>
    private const string PgUniqueViolationSqlState = "23505";
    private static readonly Guid SystemUserId = new("00000000-0000-0000-0000-000000000001");

    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public UserRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public Task<User?> FindByEmailAsync(string email, CancellationToken cancellationToken)
    {
        // Blank or null input returns null without running a query.
        if (string.IsNullOrWhiteSpace(email)) return Task.FromResult<User?>(null);
        var normalized = email.Trim().ToLowerInvariant();
        return _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.EmailNormalized == normalized, cancellationToken);
    }

    public Task<User?> FindByIdAsync(Guid id, CancellationToken cancellationToken)
        => _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

    public async Task<User> CreateAsync(User user, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Defaults de auditoría: Id y CreatedAt se asignan si vienen en default.
        if (user.Id == Guid.Empty)
        {
            typeof(User).GetProperty(nameof(User.Id))!.SetValue(user, Guid.NewGuid());
        }
        if (user.CreatedAt == default)
        {
            typeof(User).GetProperty(nameof(User.CreatedAt))!.SetValue(user, _time.GetUtcNow());
        }

        _db.Users.Add(user);
        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // Detach para no dejar la entidad inválida trackeada en el context.
            _db.Entry(user).State = EntityState.Detached;
            // Any unique violation raised by this save is reported as a duplicate email, with the
            // database error kept as the inner exception.
            throw new DuplicateEmailException(user.Email, ex);
        }
        return user;
    }

    public async Task UpdateAsync(User user, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        user.UpdatedAt = _time.GetUtcNow();
        // Update attaches the user and marks every property as modified, so an untracked object
        // from FindByIdAsync can be passed back here; its UpdatedAt was stamped just above.
        _db.Users.Update(user);
        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // Detached as in CreateAsync, so the rejected changes are not sent again on the next
            // save of this context.
            _db.Entry(user).State = EntityState.Detached;
            throw new DuplicateEmailException(user.Email, ex);
        }
    }

    public Task<bool> AnyOwnerExistsAsync(CancellationToken cancellationToken)
        => _db.Users.AnyAsync(
            u => u.Role == Garbebex.Domain.UserRole.OWNER && u.IsActive && u.Id != SystemUserId,
            cancellationToken);

    /// <summary>
    /// Checks the inner PostgresException because EF Core wraps provider errors in
    /// DbUpdateException. Other failures fail the when filter and propagate unchanged.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex)
        => ex.InnerException is PostgresException { SqlState: PgUniqueViolationSqlState };
}
