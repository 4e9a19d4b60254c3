using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Audit;

/// <summary>
/// Puerto de la tabla sol_events (append-only, hash chain independiente
/// con genesis convention = 32 bytes de ceros, mismo patrón que auth_events).
/// </summary>
public interface ISolAuditLog : IHashChainAuditLog<SolEvent>
{
    /// <summary>
    /// Events of one company, paged with the before cursor.
    /// </summary>
    Task<IReadOnlyList<SolEvent>> GetByEmpresaAsync(
        Guid empresaId, int limit, DateTimeOffset? before, CancellationToken ct);

    /// <summary>
    /// Aggregate figures over the sol_events log.
    /// </summary>
    Task<Models.Audit.SolAuditStats> GetStatsAsync(CancellationToken ct);
}
