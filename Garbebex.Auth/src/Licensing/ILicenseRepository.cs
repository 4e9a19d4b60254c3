using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Licensing;

/// <summary>
/// Persistencia de la license local en <c>licenses</c> (single-row, id=1).
/// </summary>
public interface ILicenseRepository
{
    /// <summary>
    /// Returns null when no license row is active.
    /// </summary>
    Task<License?> GetActiveAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Looks up by the jti token id; null when not stored.
    /// </summary>
    Task<License?> FindByJtiAsync(string jti, CancellationToken cancellationToken);

    Task<License> CreateAsync(License license, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the license with this jti as expired.
    /// </summary>
    Task MarkExpiredAsync(string jti, CancellationToken cancellationToken);
}
