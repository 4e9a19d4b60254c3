using Garbebex.Domain;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

/// <summary>
/// Accesos user→empresa (tabla <c>app_user_empresa_access</c>).
/// </summary>
public interface IUserEmpresaAccessRepository
{
    /// <summary>
    /// Solo relaciones activas y vigentes (valid_from/valid_until respecto a now).
    /// </summary>
    Task<IReadOnlyList<UserEmpresaAccess>> GetActiveAccessForUserAsync(
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Grants a role over a company from validFrom; a null validUntil leaves the access open-ended,
    /// and GetActiveAccessForUserAsync only returns it within that window.
    /// </summary>
    Task GrantAsync(
        Guid userId,
        Guid empresaId,
        UserRole role,
        DateTimeOffset validFrom,
        DateTimeOffset? validUntil,
        CancellationToken cancellationToken);

    /// <summary>Marca active=false en las relaciones del par (userId, empresaId).</summary>
    Task RevokeAsync(
        Guid userId,
        Guid empresaId,
        CancellationToken cancellationToken);
}
