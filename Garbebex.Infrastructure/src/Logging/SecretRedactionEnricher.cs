using Serilog.Core;
using Serilog.Events;

namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Enricher que censura el valor de propiedades con nombre o valor sensible antes
/// de que el sink procese el evento.
/// </summary>
internal sealed class SecretRedactionEnricher : ILogEventEnricher
{
    private static readonly ScalarValue Masked = new("***");

    public void Enrich(LogEvent? logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (logEvent is null) return;

        // Iterates over a copy, because AddOrUpdateProperty changes the dictionary being
        // enumerated.
        foreach (var kvp in logEvent.Properties.ToArray())
        {
            if (SecretScrubber.IsSensitiveName(kvp.Key))
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty(kvp.Key, Masked));
                continue;
            }

            // Only top-level string scalars are checked by value. Nested structures rely on the
            // formatter's text scrub.
            if (kvp.Value is ScalarValue { Value: string scalar } && SecretScrubber.LooksLikeSecret(scalar))
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty(kvp.Key, Masked));
            }
        }
    }
}
