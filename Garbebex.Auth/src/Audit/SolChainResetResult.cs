namespace Garbebex.Auth.Audit;

/// <summary>
/// Result of a dev-only audit-chain reset.
///
/// <para>Reset=true means the chain was cleared (every
/// hash-chain row deleted). Reset=false means the endpoint
/// was correctly rejected — wrong Environment, DB unreachable,
/// or chain wasn't broken to begin with.</para>
/// </summary>
public sealed record SolChainResetResult(
    bool Reset,
    long RowsBefore,
    long RowsDeleted,
    string? Reason)
{
    /// <summary>
    /// Factory for a refusal: RowsDeleted is always 0 and Reset is false, so callers can report how
    /// many rows existed without anything having been removed.
    /// </summary>
    public static SolChainResetResult Rejected(long rowsBefore, string reason)
        => new(false, rowsBefore, 0, reason);

    /// <summary>
    /// Factory for a completed reset; Reason is null here, which distinguishes success from every
    /// Rejected result.
    /// </summary>
    public static SolChainResetResult Done(long rowsBefore, long rowsDeleted)
        => new(true, rowsBefore, rowsDeleted, null);
}
