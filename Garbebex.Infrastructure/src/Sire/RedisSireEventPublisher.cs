using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// PUBLISH de <c>JOB_STATE_CHANGED</c> en <see cref="RedisKeys.PubChannel"/>, el canal que reenvía
/// el SSE <c>/empresas/{id}/sire/events</c>. Soft fail, como los demás publishers Redis.
/// </summary>
public sealed class RedisSireEventPublisher : ISireEventPublisher
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RedisSireEventPublisher> _logger;

    public RedisSireEventPublisher(IServiceProvider services, ILogger<RedisSireEventPublisher> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task PublishJobStateChangedAsync(
        Guid empresaId, string jobId, string libro, string periodo, string fromState, string toState, CancellationToken ct)
    {
        // Resolved on each call. When no multiplexer is registered, publishing is skipped
        // silently.
        var mux = _services.GetService<IConnectionMultiplexer>();
        if (mux is null) return;

        // Every failure is logged and swallowed, so a Redis outage never fails the job state
        // change itself.
        try
        {
            // Field names are taken as written: "event", "from", "to", and the camelCase parameter
            // names.
            var payload = JsonSerializer.Serialize(new
            {
                @event = "JOB_STATE_CHANGED",
                empresaId,
                jobId,
                libro,
                periodo,
                from = fromState,
                to = toState,
                timestamp = DateTimeOffset.UtcNow,
            });
            // A literal channel is not matched as a pattern. With no subscribers, the message
            // simply reaches nobody.
            await mux.GetSubscriber().PublishAsync(RedisChannel.Literal(RedisKeys.PubChannel(empresaId)), payload)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SireEventPublisher: publish falló empresa={Empresa} job={Job} to={To}", empresaId, jobId, toState);
        }
    }
}
