/*
 * Tests how the orchestrator falls back across sources and how circuit breakers gate them.
 * FakeSource returns fixed documents, reports up or down when probed, and counts its probes.
 * TestClock lets breaker timing be stepped exactly. The orchestrator tries sources by priority and
 * passes over those that are down, that fail to read, or whose breaker is open. The result says
 * which source answered and whether that was a fallback.
 */
using Garbebex.Domain.DataSource;
using Garbebex.Infrastructure.DataSource;
using Microsoft.Extensions.Logging.Abstractions;
using static Garbebex.Infrastructure.DataSource.SourceCircuitBreaker;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

/// <summary>A source that answers with fixed documents; null documents make the read fail.</summary>
internal sealed class FakeSource(Fuente fuente, int prioridad, IReadOnlyList<ComprobanteEstandar>? docs, bool healthy = true) : IDataSource
{
    /// <summary>
    /// The breaker test reads this count to show an open breaker skipped the source without probing
    /// it.
    /// </summary>
    public int Probes;
    public Fuente Fuente => fuente;
    public int Prioridad => prioridad;
    public SourceCapabilities Capabilities => SourceCapabilities.ComprasYVentas;

    public Task<SourceHealth> ProbeHealthAsync(CancellationToken ct)
    {
        Probes++;
        // The healthy flag is set at construction, so within a test a source is always up or
        // always down.
        return Task.FromResult(healthy ? SourceHealth.Sana() : SourceHealth.Caida("DOWN"));
    }

    /// <summary>
    /// Null docs make the fetch throw HttpRequestException, so a source can pass its probe and
    /// still fail the read.
    /// </summary>
    public Task<IReadOnlyList<ComprobanteEstandar>> FetchAsync(Guid empresaId, PeriodoRange periodo, CancellationToken ct) =>
        docs is null ? Task.FromException<IReadOnlyList<ComprobanteEstandar>>(new HttpRequestException("caída")) : Task.FromResult(docs);
}

internal sealed class TestClock : TimeProvider
{
    /// <summary>
    /// Starts at the current real time and moves only when a test sets Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

public class DataSourceOrchestratorTests
{
    private static readonly PeriodoRange Marzo = PeriodoRange.Mes(2026, 3);
    private static readonly ComprobanteEstandar[] Docs = [new() { Numero = "1", TipoOperacion = TipoOperacion.Venta }];

    private static DataSourceOrchestrator Orchestrator(SourceBreakerRegistry? breakers, params IDataSource[] sources) =>
        new(sources, NullLogger<DataSourceOrchestrator>.Instance, breakers);

    [Fact]
    public async Task Falls_back_by_priority_past_down_and_failing_sources()
    {
        var sire = new FakeSource(Fuente.SunatSire, 10, Docs, healthy: false);
        var cce = new FakeSource(Fuente.SunatCce, 20, docs: null);
        // The sources are passed out of order; priority, not list position, puts SIRE (10) first,
        // then CCE (20), then the cache (30). SIRE is down and CCE throws, so the cache answers.
        // The result is marked as a fallback and holds the cache's own list.
        var r = await Orchestrator(null, new FakeSource(Fuente.XmlCache, 30, Docs), cce, sire).FetchBestAsync(Guid.NewGuid(), Marzo, default);
        Assert.Equal((Fuente.XmlCache, true), (r.Fuente!.Value, r.DesdeFallback));
        Assert.Same(Docs, r.Comprobantes);

        // When the top-priority source answers, the result is not a fallback.
        var first = await Orchestrator(null, new FakeSource(Fuente.SunatSire, 10, Docs)).FetchBestAsync(Guid.NewGuid(), Marzo, default);
        Assert.False(first.DesdeFallback);

        // When every source is down or failing, the result has no source, no fallback flag and an
        // empty list, rather than an exception.
        var none = await Orchestrator(null, sire, cce).FetchBestAsync(Guid.NewGuid(), Marzo, default);
        Assert.Equal((null, false, 0), (none.Fuente, none.DesdeFallback, none.Comprobantes.Count));
    }

    [Fact]
    public async Task Open_breaker_skips_its_source_without_probing_it()
    {
        var breakers = new SourceBreakerRegistry();
        // Three recorded failures leave SIRE's breaker open, as the degraded status below shows.
        for (var i = 0; i < 3; i++) breakers.RecordFailure(Fuente.SunatSire);
        var sire = new FakeSource(Fuente.SunatSire, 10, Docs);

        var r = await Orchestrator(breakers, sire, new FakeSource(Fuente.XmlCache, 30, Docs)).FetchBestAsync(Guid.NewGuid(), Marzo, default);

        Assert.Equal((Fuente.XmlCache, true, 0), (r.Fuente!.Value, r.DesdeFallback, sire.Probes));
        // The snapshot is keyed by lowercase source names; a source with no recorded failures
        // reads healthy.
        Assert.Equal("degraded", breakers.HealthSnapshot()["sire"]);
        Assert.Equal("healthy", breakers.HealthSnapshot()["cce"]);
    }

    [Fact]
    public void Breaker_opens_at_threshold_half_opens_after_backoff_and_doubles_it_on_a_failed_probe()
    {
        var clock = new TestClock();
        // Threshold of 3 failures and a 30-second base backoff.
        var b = new SourceCircuitBreaker(threshold: 3, baseBackoff: TimeSpan.FromSeconds(30), time: clock);
        b.RecordFailure(); b.RecordFailure();
        Assert.Equal(CircuitState.Closed, b.State);
        b.RecordFailure();
        // The third failure opens the breaker, and attempts are refused.
        Assert.False(b.AllowsAttempt());

        // After the 30-second backoff the breaker is half-open. A failed probe reopens it with the
        // backoff doubled to 60 seconds, so it is still open at 59 seconds and reports recovering
        // at 60.
        clock.Now += TimeSpan.FromSeconds(30);
        Assert.Equal(CircuitState.HalfOpen, b.State);
        b.RecordFailure();
        clock.Now += TimeSpan.FromSeconds(59);
        Assert.Equal(CircuitState.Open, b.State);
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.Equal("recovering", b.StatusLabel());

        // One success closes the breaker again.
        b.RecordSuccess();
        Assert.Equal(CircuitState.Closed, b.State);
    }
}
