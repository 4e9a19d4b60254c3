/*
 * Serializes an XML document event for one company into JSON with its type, an optional document
 * id, a UTC timestamp and the caller's metadata embedded as a JSON value. It then publishes the
 * event on that company's channel.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System.Globalization;
using System.Text.Json;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Redis pub/sub channel for SignalR bridge. Channel: <c>pub:xml:{empresaId}</c>.
///
/// Soft fail: si Redis está caído o no configurado, el publish no propaga el error.
/// </summary>
public sealed class RedisXmlEventPublisher : IXmlEventPublisher
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RedisXmlEventPublisher> _logger;

    public RedisXmlEventPublisher(
        IServiceProvider services,
        ILogger<RedisXmlEventPublisher> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task PublishAsync(
        Guid empresaId,
        string eventType,
        Guid? xmlDocumentId,
        string metadataJson,
        CancellationToken ct)
    {
        // The multiplexer is looked up per call from the service provider; when none is
        // registered, the method returns without logging anything.
        var mux = _services.GetService<IConnectionMultiplexer>();
        if (mux is null) return;

        try
        {
            var channel = ChannelFor(empresaId);
            // metadataJson must be a valid JSON document: null or malformed input throws inside
            // the try, is logged as a warning, and the event is dropped.
            var payload = JsonSerializer.Serialize(new
            {
                type = eventType,
                xmlDocumentId,
                timestamp = DateTimeOffset.UtcNow,
                metadata = JsonDocument.Parse(metadataJson).RootElement,
            });

            var subscriber = mux.GetSubscriber();
            await subscriber.PublishAsync(RedisChannel.Literal(channel), payload)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "XmlEventPublisher: publish falló empresa={Empresa} type={Type}",
                empresaId, eventType);
        }
    }

    /// <summary>
    /// An empresaId in N format gives pub:xml: plus 32 lowercase hex digits with no dashes, so
    /// publishers and subscribers must build the name the same way.
    /// </summary>
    public static string ChannelFor(Guid empresaId) =>
        "pub:xml:" + empresaId.ToString("N", CultureInfo.InvariantCulture);
}
