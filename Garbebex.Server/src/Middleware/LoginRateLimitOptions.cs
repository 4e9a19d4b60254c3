namespace Garbebex.Server.Middleware;
/// <summary>
/// Rate-limit knobs for <c>POST /auth/login</c>.
/// </summary>
public sealed class LoginRateLimitOptions
{
    public const string SectionName = "LoginRateLimit";

    /// <summary>
    /// Ten attempts per address per sliding window.
    /// </summary>
    public int MaxAttempts { get; set; } = 10;

    /// <summary>
    /// Sliding: counted from each attempt's own time.
    /// </summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(1);
}
