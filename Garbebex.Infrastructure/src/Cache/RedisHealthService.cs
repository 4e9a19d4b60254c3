namespace Garbebex.Infrastructure.Cache;

using System.Threading;
using System.Linq;
using StackExchange.Redis;

/// <summary>
/// Resultado de una prueba de salud contra Redis/Memurai. Devuelto por
/// <see cref="IRedisHealthService"/> al consumidor (health endpoint,
/// boot probe, etc.). Status es siempre uno de:
///   - <c>"ok"</c>: conexión alcanzable + ping respondió con latencia &gt; 0.
///   - <c>"unreachable"</c>: el multiplexer no está conectado o hubo error de conexión/timeout.
///   - <c>"error"</c>: el ping devolvió 0ms o excepción estructural del protocolo.
/// RedisVersion y MemuraiVersion son null cuando no hay endpoint conectado o el INFO falló.
/// UsedMemoryBytes es null cuando la línea de memoria no está presente en el INFO.
/// </summary>
public sealed record RedisHealthResult(
    string Status,
    string? RedisVersion,
    string? MemuraiVersion,
    long? UsedMemoryBytes);

/// <summary>
/// Implementación de <see cref="IRedisHealthService"/> delegada a
/// <see cref="IRedisConnectionProvider"/>. Encapsula todo el manejo de
/// excepciones para que el caller (health controller, boot probe)
/// nunca tenga que importar StackExchange.Redis.
/// </summary>
public sealed class RedisHealthService : IRedisHealthService
{
    private readonly IRedisConnectionProvider _provider;

    /// <summary>
    /// Crea una instancia de <see cref="RedisHealthService"/>.
    /// </summary>
    /// <param name="provider">Provider de conexión Redis a utilizar.</param>
    public RedisHealthService(IRedisConnectionProvider provider)
    {
        _provider = provider;
    }

    /// <inheritdoc />
    public async Task<RedisHealthResult> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A disconnected multiplexer is reported without issuing a command, avoiding a wait on
            // the connect timeout.
            if (!_provider.Multiplexer.IsConnected)
            {
                return new RedisHealthResult("unreachable", null, null, null);
            }

            var database = _provider.GetDatabase();
            var latency = await database
                .PingAsync(CommandFlags.None)
                .ConfigureAwait(false);

            // A zero ping latency is treated as an anomalous reply and reported as "error", not
            // "ok".
            if (latency == TimeSpan.Zero)
            {
                return new RedisHealthResult("error", null, null, null);
            }

            // Adquirimos el primer endpoint y consultamos las secciones INFO
            // server y memory. Sin endpoint devolvemos status "ok" con versiones nulas.
            var endpoint = _provider.Multiplexer.GetEndPoints().FirstOrDefault();
            if (endpoint is null)
            {
                return new RedisHealthResult("ok", null, null, null);
            }

            var server = _provider.Multiplexer.GetServer(endpoint);

            var info = await server.InfoAsync("server").ConfigureAwait(false);
            var memory = await server.InfoAsync("memory").ConfigureAwait(false);

            string? redisVersion = null;
            string? memuraiVersion = null;

            // INFO returns groups of key/value pairs; a server without "memurai_version" simply
            // leaves that field null.
            foreach (var grouping in info)
            {
                foreach (var kvp in grouping)
                {
                    switch (kvp.Key)
                    {
                        case "redis_version":
                            redisVersion = kvp.Value;
                            break;
                        case "memurai_version":
                            memuraiVersion = kvp.Value;
                            break;
                    }
                }
            }

            long? usedMemory = null;
            foreach (var grouping in memory)
            {
                foreach (var kvp in grouping)
                {
                    // Stops at the first parsable used_memory within a group; an unparsable value
                    // leaves the result null.
                    if (kvp.Key == "used_memory" && long.TryParse(kvp.Value, out var parsed))
                    {
                        usedMemory = parsed;
                        break;
                    }
                }
            }

            return new RedisHealthResult(
                "ok",
                redisVersion,
                memuraiVersion,
                usedMemory);
        }
        catch (RedisConnectionException)
        {
            return new RedisHealthResult("unreachable", null, null, null);
        }
        catch (RedisTimeoutException)
        {
            return new RedisHealthResult("unreachable", null, null, null);
        }
        catch (RedisException)
        {
            return new RedisHealthResult("error", null, null, null);
        }
        catch (InvalidOperationException)
        {
            return new RedisHealthResult("error", null, null, null);
        }
    }
}
