using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// LPUSH del <see cref="RceImportJob"/> serializado en <see cref="RedisKeys.JobsHigh"/> o
/// <see cref="RedisKeys.JobsNormal"/>; el scraper consume por la derecha (FIFO).
/// </summary>
public sealed class RedisSireJobQueue : ISireJobQueue
{
    private readonly IServiceProvider _services;

    public RedisSireJobQueue(IServiceProvider services) => _services = services;

    public Task EnqueueHighAsync(RceImportJob job, CancellationToken ct) => PushAsync(RedisKeys.JobsHigh, job, ct);

    public Task EnqueueNormalAsync(RceImportJob job, CancellationToken ct) => PushAsync(RedisKeys.JobsNormal, job, ct);

    private async Task PushAsync(string lane, RceImportJob job, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Resuelto por llamada, como RedisCceImportEnqueuer: sin Redis falla el encolado, no el arranque.
        var mux = _services.GetService<IConnectionMultiplexer>()
            ?? throw new InvalidOperationException("Redis (IConnectionMultiplexer) no está configurado — no se puede encolar el job SIRE.");
        await mux.GetDatabase().ListLeftPushAsync(lane, JsonSerializer.Serialize(job)).ConfigureAwait(false);
    }
}
