namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Circuit breaker por fuente (<see cref="SourceBreakerRegistry"/>):
/// <see cref="CircuitState.Closed"/> → operación normal; tras el umbral de fallas
/// → <see cref="CircuitState.Open"/> con backoff exponencial; al vencer el backoff
/// → intento de prueba (<see cref="CircuitState.HalfOpen"/>). El reloj es inyectable
/// para los tests.
/// </summary>
public sealed class SourceCircuitBreaker
{
    private readonly int _threshold;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly TimeProvider _time;
    private readonly object _lock = new();

    private int _consecutiveFailures;
    private int _openCycles;
    private DateTimeOffset _openUntil;
    private CircuitState _state = CircuitState.Closed;

    public SourceCircuitBreaker(
        int threshold = 3,
        TimeSpan? baseBackoff = null,
        TimeSpan? maxBackoff = null,
        TimeProvider? time = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(threshold, 1);

        _threshold = threshold;
        _baseBackoff = baseBackoff ?? TimeSpan.FromSeconds(30);
        _maxBackoff = maxBackoff ?? TimeSpan.FromMinutes(15);
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Estado actual, evaluando de paso una apertura vencida a half-open.</summary>
    public CircuitState State
    {
        get
        {
            lock (_lock)
            {
                return Evaluate();
            }
        }
    }

    /// <summary>Puede dispararse ahora? (false = la fuente está abierta/enfriándose)</summary>
    public bool AllowsAttempt()
    {
        lock (_lock)
        {
            // HalfOpen lets attempts through; every concurrent caller gets true until a success or
            // failure is recorded, not just one.
            return Evaluate() != CircuitState.Open;
        }
    }

    public void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            // Resetting the cycles makes the next opening start again from the base backoff.
            _openCycles = 0;
            _state = CircuitState.Closed;
        }
    }

    /// <summary>
    /// Registra una falla real; en half-open reabre de inmediato, si no abre al
    /// alcanzar el umbral de fallas consecutivas.
    /// </summary>
    public void RecordFailure()
    {
        lock (_lock)
        {
            // A failure in HalfOpen reopens without counting toward the threshold: one failed
            // probe is enough.
            if (Evaluate() == CircuitState.HalfOpen)
            {
                // El intento de prueba falló: reabrir con backoff duplicado.
                _openCycles++;
                OpenLocked();
                return;
            }

            _consecutiveFailures++;
            if (_consecutiveFailures >= _threshold)
            {
                _openCycles++;
                OpenLocked();
            }
        }
    }

    /// <summary>
    /// Etiqueta de salud para el health check de readiness.
    /// </summary>
    public string StatusLabel() => State switch
    {
        CircuitState.Closed => "healthy",
        CircuitState.HalfOpen => "recovering",
        _ => "degraded",
    };

    private CircuitState Evaluate()
    {
        // The Open→HalfOpen switch happens only here, lazily on a read, not through a timer.
        if (_state == CircuitState.Open && _time.GetUtcNow() >= _openUntil)
        {
            _state = CircuitState.HalfOpen;
        }
        return _state;
    }

    private void OpenLocked()
    {
        _state = CircuitState.Open;
        // The counter is reset so that after reopening, the threshold is counted from zero again.
        _consecutiveFailures = 0;
        _openUntil = _time.GetUtcNow() + Backoff();
    }

    private TimeSpan Backoff()
    {
        // _openCycles starts at 1 on the first opening: the wait is 30s, 60s, 120s… with the
        // defaults.
        var exponent = Math.Pow(2, Math.Max(0, _openCycles - 1));
        // The cap keeps the wait at or below _maxBackoff; with 30s base and 15 min cap, the cap is
        // reached on the sixth opening (960s → 900s).
        var ms = Math.Min(_baseBackoff.TotalMilliseconds * exponent,
            _maxBackoff.TotalMilliseconds);
        return TimeSpan.FromMilliseconds(ms);
    }

    public enum CircuitState { Closed, Open, HalfOpen }
}
