using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

/// <summary>
/// Persistence contract for <see cref="Empresa"/>.
/// Implementations live in Garbebex.Infrastructure (Fowler Repository pattern;
/// callers in Garbebex.Auth + Garbebex.Host depend only on this contract).
/// </summary>
public interface IEmpresaRepository
{
    /// <summary>Lookup by primary key. Returns null when missing.</summary>
    Task<Empresa?> GetByIdAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>Lookup by RUC unique constraint. Returns null when missing.</summary>
    Task<Empresa?> GetByRucAsync(string ruc, CancellationToken cancellationToken);

    /// <summary>Insert; throws on RUC collision (unique constraint).</summary>
    Task<Empresa> CreateAsync(Empresa empresa, CancellationToken cancellationToken);

    /// <summary>List empresas the user already created (showInVistaDetallada = false bucket in Mi Espacio).</summary>
    Task<IReadOnlyList<Empresa>> ListByOwnerAsync(Guid ownerUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Writes back an existing empresa; unlike CreateAsync, no behavior on missing rows or RUC
    /// collisions is stated.
    /// </summary>
    Task UpdateAsync(Empresa empresa, CancellationToken cancellationToken);
}
