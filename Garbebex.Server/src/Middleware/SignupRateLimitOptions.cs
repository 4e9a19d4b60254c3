namespace Garbebex.Server.Middleware;
/// <summary>
/// Rate-limit knobs for <c>POST /auth/signup-owner</c>.
/// </summary>
public sealed class SignupRateLimitOptions
{
    public const string SectionName = "SignupRateLimit";

    /// <summary>
    /// Three submissions per address per sliding window.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;

    /// <summary>
    /// Sliding, not fixed: counted from each attempt's own time.
    /// </summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(10);
}
