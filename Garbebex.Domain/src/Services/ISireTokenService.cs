using Garbebex.Domain.Entities;

namespace Garbebex.Domain.Services;

/// <summary>
/// Cache de token SIRE per-empresa backed por SOL credentials (RUC + usuario + clave CIFRADA).
/// Token cacheado en SQLite y refrescado proactivamente antes de expirar.
/// </summary>
public interface ISireTokenService
{
    /// <summary>
    /// Retorna <see cref="SireTokenInfo"/> cacheado o genera uno nuevo contra SUNAT
    /// si está expirado o no existe.
    /// </summary>
    Task<SireTokenInfo> GetTokenAsync(Guid empresaId, CancellationToken cancellationToken);

    /// <summary>
    /// Invalida el cache local de esta empresa; próximo <see cref="GetTokenAsync"/> pide uno nuevo a SUNAT.
    /// Útil para revocación de clave SOL del dueño.
    /// </summary>
    Task InvalidateAsync(Guid empresaId, CancellationToken cancellationToken);
}
