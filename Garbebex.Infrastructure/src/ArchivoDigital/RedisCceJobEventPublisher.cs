/*
 * Publishes a job's progress and completion events to a Redis pub/sub channel keyed by the job id.
 * Each event is a JSON object with type, jobId, estado, a UTC timestamp and an optional detail. A
 * missing Redis registration, or any failure while serializing or publishing, is absorbed after a
 * warning log, so callers never get an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System.Globalization;
using System.Text.Json;

namespace Garbebex.Infrastructure.ArchivoDigital;

public sealed class RedisCceJobEventPublisher : ICceJobEventPublisher
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RedisCceJobEventPublisher> _logger;

    public RedisCceJobEventPublisher(
        IServiceProvider services,
        ILogger<RedisCceJobEventPublisher> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task PublishProgressAsync(
        Guid jobId,
        string estado,
        string? detailJson,
        CancellationToken ct)
    {
        // The multiplexer is looked up on every call instead of being injected, so the publisher
        // still works when none is registered.
        var mux = _services.GetService<IConnectionMultiplexer>();
        if (mux is null) return;

        try
        {
            var channel = ChannelFor(jobId);
            var terminal = new[] { "COMPLETED", "FAILED", "FAILED_CAPTCHA",
                "FAILED_DATA_UPDATE_REQUIRED", "FAILED_GIVE_UP", "CANCELLED" };
            // The state must match exactly: "FAILED" yields terminal, while "failed" or any
            // unlisted state yields progress.
            var type = terminal.Contains(estado) ? "terminal" : "progress";

            JsonElement? detail = null;
            if (!string.IsNullOrEmpty(detailJson))
            {
                // Invalid detail JSON throws here and is logged as a warning, so nothing is
                // published for that call.
                detail = JsonDocument.Parse(detailJson).RootElement;
            }

            var payload = JsonSerializer.Serialize(new
            {
                type,
                jobId,
                estado,
                timestamp = DateTimeOffset.UtcNow,
                detail,
            });

            var subscriber = mux.GetSubscriber();
            await subscriber.PublishAsync(RedisChannel.Literal(channel), payload)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "CceJobEventPublisher: publish falló job={Job} estado={Estado}",
                jobId, estado);
        }
    }

    /// <summary>
    /// The N format drops dashes and braces, so the channel is pub:cce:job: followed by 32 hex
    /// digits.
    /// </summary>
    public static string ChannelFor(Guid jobId) =>
        "pub:cce:job:" + jobId.ToString("N", CultureInfo.InvariantCulture);
}
