/*
 * Destructures objects for structured logging and replaces each readable, non-indexed public
 * property whose name SecretScrubber flags with "***". A first pass over the properties only
 * checks whether such a name exists. Types with none return false and keep the default
 * destructuring, while types with one are rebuilt property by property.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Destructuring policy: al serializar objetos a logs estructurados, las propiedades
/// con nombre sensible se emiten como "***" en lugar del valor real.
/// Blindaje adicional: luego, <see cref="RedactingTextFormatter"/> y el enricher se
/// aplican al render y a las propiedades ya escaladas.
/// </summary>
internal sealed class SecretRedactionPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object? value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        result = null;
        if (value is null) return false;

        var type = value.GetType();
        // Strings, primitives, enums and any IEnumerable are left to the default handling.
        if (value is string || type.IsPrimitive || type.IsEnum || value is System.Collections.IEnumerable) return false;

        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var anySensitive = false;
        foreach (var property in properties)
        {
            // Write-only properties and indexers are skipped, since they cannot be read without
            // arguments.
            if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;
            if (SecretScrubber.IsSensitiveName(property.Name)) { anySensitive = true; break; }
        }

        if (!anySensitive) return false;

        var destructured = new List<LogEventProperty>();
        foreach (var property in properties)
        {
            if (!property.CanRead || property.GetIndexParameters().Length != 0) continue;

            LogEventPropertyValue propertyValue;
            if (SecretScrubber.IsSensitiveName(property.Name))
            {
                // For a sensitive property the getter is never called, so its value is not read at
                // all.
                propertyValue = new ScalarValue("***");
            }
            else
            {
                object? raw;
                try
                {
                    raw = property.GetValue(value);
                }
                catch (TargetInvocationException)
                {
                    // A getter that throws drops that property from the structure instead of
                    // failing the log call.
                    continue;
                }
                catch (TargetParameterCountException)
                {
                    continue;
                }

                // Passing true lets nested objects go through the destructuring policies again,
                // including this one.
                propertyValue = propertyValueFactory.CreatePropertyValue(raw, true);
            }

            destructured.Add(new LogEventProperty(property.Name, propertyValue));
        }

        result = new StructureValue(destructured, type.Name);
        return true;
    }
}
