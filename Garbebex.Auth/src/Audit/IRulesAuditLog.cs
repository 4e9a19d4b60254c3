using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Audit;

/// <summary>
/// Port de la tabla rules_events (append-only, hash chain independiente con
/// genesis convention = 32 bytes de ceros, mismo patrón que auth_events).
/// </summary>
public interface IRulesAuditLog : IHashChainAuditLog<RulesEvent>
{
    /// <summary>
    /// Total event count of the rules log, which has a chain separate from auth_events.
    /// </summary>
    Task<long> CountTotalAsync(CancellationToken cancellationToken);
}
