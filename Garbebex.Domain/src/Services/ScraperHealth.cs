namespace Garbebex.Domain.Services;

/// <summary>
/// Snapshot mínimo del estado del scraper.
/// </summary>
public sealed record ScraperHealth(
    bool ServiceRunning,
    string? Version,
    string? Build,
    DateTimeOffset? RunningSince,
    int PendingJobsCount,
    DateTimeOffset? LastJobProcessedAt,
    string? LastError);
