namespace Garbebex.Auth.Audit.HashChain;

/// <summary>
/// Port genérico para append-only audit logs con SHA-256 hash chain.
/// </summary>
public interface IHashChainAuditLog<TEvent>
{
    /// <summary>
    /// Appends one event and returns it, linked by hash to the previous event of the same log.
    /// </summary>
    Task<TEvent> AppendAsync(TEvent ev, CancellationToken cancellationToken);

    Task<IReadOnlyList<TEvent>> GetPagedAsync(
        int limit,
        DateTimeOffset? before,
        string? eventTypeFilter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Checks the hash links; maxEvents bounds how many events are checked, null meaning no bound.
    /// </summary>
    Task<HashChainVerification> VerifyChainAsync(long? maxEvents, CancellationToken cancellationToken);
}
