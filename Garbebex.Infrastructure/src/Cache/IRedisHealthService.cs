namespace Garbebex.Infrastructure.Cache;

/// <summary>
/// Health-check de Redis.
/// </summary>
public interface IRedisHealthService
{
    /// <summary>
    /// Callers pass cancellation so a hung Redis check can be stopped.
    /// </summary>
    Task<RedisHealthResult> CheckAsync(CancellationToken cancellationToken);
}
