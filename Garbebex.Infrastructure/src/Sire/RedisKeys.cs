namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Convención de claves Redis para los jobs SIRE.
/// </summary>
public static class RedisKeys
{
    /// <summary>
    /// Two priority queues; the split between high and normal is decided by whoever publishes the
    /// job, not here.
    /// </summary>
    public const string JobsHigh = "garbebex:sire:jobs:high";
    public const string JobsNormal = "garbebex:sire:jobs:normal";
    public const string Results = "garbebex:sire:results";
    public const int ContractVersion = 1;

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so channel names never
    /// contain dashes.
    /// </summary>
    public static string PubChannel(Guid empresaId) => $"pub:sire:{empresaId:N}";
}
