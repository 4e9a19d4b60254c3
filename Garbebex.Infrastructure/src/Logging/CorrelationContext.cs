/*
 * Holds a correlation id per async flow in an AsyncLocal. A value set before awaits or started
 * tasks flows into them, while one set inside a child flow does not reach the parent. BeginScope
 * installs an id, and its handle restores the earlier one.
 */
namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Correlation id por flujo asincrono (BE-SV-11). Se inyecta en cada log estructurado
/// a traves de <see cref="CorrelationIdEnricher"/>.
/// </summary>
internal static class CorrelationContext
{
    public const string PropertyName = "CorrelationId";

    private static readonly AsyncLocal<string?> Holder = new();

    public static string? Current
    {
        get => Holder.Value;
        set => Holder.Value = value;
    }

    /// <summary>
    /// Format "n" gives 32 lowercase hex digits with no hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("n");

    public static IDisposable BeginScope(string correlationId)
    {
        var previous = Holder.Value;
        Holder.Value = correlationId;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly string? _previous;
        private bool _disposed;

        public Scope(string? previous) => _previous = previous;

        public void Dispose()
        {
            // Repeated Dispose calls return here and restore nothing again.
            if (_disposed) return;
            Holder.Value = _previous;
            _disposed = true;
        }
    }
}
