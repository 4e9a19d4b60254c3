using System.Collections.Concurrent;
using Garbebex.Domain.DataSource;

namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Circuit breaker POR FUENTE: tras N fallas reales la fuente queda abierta con
/// backoff exponencial y se salta hasta que venza la espera.
///
/// <para>Estado de media apertura: al vencer el backoff se deja pasar un solo
/// intento; éxito → cierre y reset del backoff, falla → reapertura con el
/// backoff duplicado (con techo).</para>
///
/// <para>El reloj inyectable existe para que los tests verifiquen la transición
/// sin Task.Delay reales.</para>
/// </summary>
public sealed class SourceBreakerRegistry
{
    /// <summary>
    /// One breaker per source, so failures in one source never block attempts against another.
    /// </summary>
    private readonly ConcurrentDictionary<Fuente, SourceCircuitBreaker> _breakers = new();
    private readonly TimeProvider _time;

    public SourceBreakerRegistry(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The breaker is created on first use, so a source that was never queried still reports
    /// Closed; all share the same clock.
    /// </summary>
    private SourceCircuitBreaker For(Fuente fuente) =>
        _breakers.GetOrAdd(fuente, _ => new SourceCircuitBreaker(time: _time));

    /// <summary>Puede dispararse ahora? (false = la fuente está abierta/enfriándose)</summary>
    public bool AllowsAttempt(Fuente fuente) => For(fuente).AllowsAttempt();

    /// <summary>
    /// Success closes the breaker from any state, including Open before the backoff has run out.
    /// </summary>
    public void RecordSuccess(Fuente fuente) => For(fuente).RecordSuccess();

    /// <summary>Registra una falla real de la fuente.</summary>
    public void RecordFailure(Fuente fuente) => For(fuente).RecordFailure();

    /// <summary>Estado actual del breaker de la fuente.</summary>
    public SourceCircuitBreaker.CircuitState State(Fuente fuente) => For(fuente).State;

    /// <summary>
    /// Snapshot de salud por fuente para el health check de readiness.
    /// </summary>
    public IReadOnlyDictionary<string, string> HealthSnapshot() => new Dictionary<string, string>
    {
        ["sire"] = For(Fuente.SunatSire).StatusLabel(),
        ["cce"] = For(Fuente.SunatCce).StatusLabel(),
    };
}
