namespace Garbebex.Server.Middleware;
/// <summary>
/// Rate-limit knobs for the vault unlock endpoints. The limiter counts every attempt, not just
/// failures.
/// </summary>
public sealed class VaultUnlockRateLimitOptions
{
    public const string SectionName = "VaultUnlockRateLimit";

    /// <summary>
    /// Five attempts per address per sliding window.
    /// </summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>
    /// Sliding: counted from each attempt's own time.
    /// </summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(1);
}
