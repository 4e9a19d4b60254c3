/*
 * Persists users: lookup by email or id, create, update, and a check on whether any owner exists.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface IUserRepository
{
    Task<User?> FindByEmailAsync(string email, CancellationToken cancellationToken);

    Task<User?> FindByIdAsync(Guid id, CancellationToken cancellationToken);

    Task<User> CreateAsync(User user, CancellationToken cancellationToken);

    Task UpdateAsync(User user, CancellationToken cancellationToken);

    /// <summary>
    /// Yes/no test over all users, not tied to any id.
    /// </summary>
    Task<bool> AnyOwnerExistsAsync(CancellationToken cancellationToken);
}
