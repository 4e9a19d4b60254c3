using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Audit;

/// <summary>
/// Puerto de la tabla auth_events. Append-only. Cada insert calcula
/// prev_hash = hash del último evento (genesis = 32 bytes de ceros).
/// </summary>
public interface IAuthAuditLog : IHashChainAuditLog<AuthEvent>
{
    /// <summary>
    /// Events of one user, newest-first paging by the before cursor, optionally filtered by event
    /// type.
    /// </summary>
    Task<IReadOnlyList<AuthEvent>> GetByUserAsync(
        Guid userId,
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Same paging as GetByUserAsync but over every user.
    /// </summary>
    Task<IReadOnlyList<AuthEvent>> GetAllAsync(
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken);

    /// <summary>Total global de eventos.</summary>
    Task<long> CountTotalAsync(CancellationToken cancellationToken);

    /// <summary>Eventos últimas 24h agrupados por event_type.</summary>
    Task<IReadOnlyList<EventTypeCount>> CountByTypeLast24hAsync(CancellationToken cancellationToken);
}
