namespace Garbebex.Infrastructure.Cache;

using StackExchange.Redis;

/// <summary>
/// Implementación de <see cref="IRedisConnectionProvider"/> y
/// <see cref="IDisposable"/> que envuelve un <see cref="IConnectionMultiplexer"/>
/// (singleton de StackExchange.Redis). Se registra como singleton vía
/// <c>services.AddSingleton&lt;IRedisConnectionProvider, RedisConnectionProvider&gt;();</c>.
/// Dispose delega al multiplexer subyacente (disposal idempotente).
/// </summary>
public sealed class RedisConnectionProvider : IRedisConnectionProvider, IDisposable
{
    private readonly IConnectionMultiplexer _multiplexer;
    /// <summary>
    /// The flag makes repeated Dispose calls a no-op instead of disposing the multiplexer twice.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Crea una instancia del provider con el multiplexer de StackExchange.Redis inyectado.
    /// </summary>
    /// <param name="multiplexer">Multiplexer de conexión a Redis/Memurai.</param>
    public RedisConnectionProvider(IConnectionMultiplexer multiplexer)
    {
        _multiplexer = multiplexer;
    }

    /// <summary>
    /// Obtiene la conexión multiplexada a Redis.
    /// </summary>
    public IConnectionMultiplexer Multiplexer => _multiplexer;

    /// <summary>
    /// Obtiene una base de datos de Redis/Memurai.
    /// </summary>
    /// <param name="db">Número de base de datos (-1 por defecto).</param>
    /// <returns>Interfaz de base de datos.</returns>
    public IDatabase GetDatabase(int db = -1) => _multiplexer.GetDatabase(db);

    /// <summary>
    /// Libera los recursos del multiplexer de forma idempotente.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Disposing closes the shared multiplexer, so every consumer of this singleton loses the
        // connection afterwards.
        _multiplexer.Dispose();
        _disposed = true;
    }
}
