using Serilog.Core;
using Serilog.Events;

namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Agrega el correlation id actual al evento si existe y el evento aun no lo tiene.
/// </summary>
internal sealed class CorrelationIdEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent? logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent is null) return;

        var correlationId = CorrelationContext.Current;
        // A null or empty id adds no property at all, rather than an empty one.
        if (string.IsNullOrEmpty(correlationId)) return;

        // Never overwrites a CorrelationId that the event already carries.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(CorrelationContext.PropertyName, correlationId, false));
    }
}
