using StackExchange.Redis;

namespace Garbebex.Infrastructure.Cache;

/// <summary>
/// Provee la conexión compartida a Redis.
/// </summary>
public interface IRedisConnectionProvider
{
    /// <summary>
    /// One shared multiplexer is exposed so callers reuse the connection instead of opening their
    /// own.
    /// </summary>
    IConnectionMultiplexer Multiplexer { get; }

    /// <summary>
    /// db -1 selects the connection's default database.
    /// </summary>
    IDatabase GetDatabase(int db = -1);
}
