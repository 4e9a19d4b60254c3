namespace Garbebex.Auth.Audit;

/// <summary>
/// Administración del hash chain de sol_events.
/// </summary>
public interface ISolAuditChainAdmin
{
    /// <summary>
    /// Hard reset del hash chain de sol_events.
    /// </summary>
    Task<SolChainResetResult> ResetChainAsync(CancellationToken cancellationToken);
}
