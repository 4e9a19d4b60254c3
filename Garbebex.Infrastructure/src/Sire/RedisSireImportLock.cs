using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Lock por (empresa, periodo, libro): <c>SET key token NX EX</c>; el release borra solo si el valor
/// sigue siendo el token del job (compare-and-delete atómico en Lua).
/// </summary>
public sealed class RedisSireImportLock : ISireImportLock
{
    /// <summary>Auto-unlock si el Worker muere sin liberar.</summary>
    private static readonly TimeSpan LockTtl = TimeSpan.FromMinutes(30);

    private const string ReleaseScript =
        "if redis.call('GET', KEYS[1]) == ARGV[1] then return redis.call('DEL', KEYS[1]) else return 0 end";

    private readonly IServiceProvider _services;

    public RedisSireImportLock(IServiceProvider services) => _services = services;

    public async Task<bool> TryAcquireAsync(Guid empresaId, string periodo, string libro, string token, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return await Db().StringSetAsync(Key(empresaId, periodo, libro), token, LockTtl, When.NotExists).ConfigureAwait(false);
    }

    public async Task<bool> ReleaseAsync(Guid empresaId, string periodo, string libro, string token, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var deleted = await Db().ScriptEvaluateAsync(
            ReleaseScript, new RedisKey[] { Key(empresaId, periodo, libro) }, new RedisValue[] { token }).ConfigureAwait(false);
        return (long)deleted == 1;
    }

    private static string Key(Guid empresaId, string periodo, string libro) =>
        $"garbebex:sire:lock:{empresaId:N}:{periodo}:{libro}";

    private IDatabase Db() =>
        (_services.GetService<IConnectionMultiplexer>()
            ?? throw new InvalidOperationException("Redis (IConnectionMultiplexer) no está configurado — lock SIRE no disponible."))
        .GetDatabase();
}
