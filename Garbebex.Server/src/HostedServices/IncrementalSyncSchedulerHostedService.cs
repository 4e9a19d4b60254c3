using Garbebex.Domain.DataSource;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Garbebex.Server.Middleware;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Sire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Programador incremental de CCE + SIRE. Cada tick: si la hora Lima está dentro de la
/// ventana y la fuente está sana (breaker), encola (enqueue-only, dedup en memoria) imports
/// CCE + SIRE RCE para los periodos candidatos {actual, −1, …} que no tengan un job SIRE
/// completado.
///
/// <para>Sólo se encola cuando la credencial SOL está validada
/// (<see cref="ClaveVerificationResult.Valida"/>); en cualquier otro caso se deja
/// constancia en el log y no se encola.</para>
/// </summary>
public sealed class IncrementalSyncSchedulerHostedService : BackgroundService
{
    /// <summary>Offset fijo de Lima (Perú no tiene DST desde 1993): UTC-05:00.</summary>
    internal static readonly TimeSpan PeruOffset = TimeSpan.FromHours(-5);

    /// <summary>Demora inicial para que el host esté arriba antes del primer tick.</summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<SchedulerOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<IncrementalSyncSchedulerHostedService> _logger;

    // Dedup en memoria por ventana (reset al cambiar el día Lima): "empresa|periodo".
    // Mantenerlo en memoria evita acoplar el scheduler a la existencia de filas CceJob previas.
    private DateOnly _diaVentana;
    /// <summary>
    /// The set only grows within a Lima day and is cleared when the day changes, so a period is
    /// queued at most once per company per day while the process stays up.
    /// </summary>
    private readonly HashSet<string> _encoladosEnVentana = new(StringComparer.Ordinal);

    public IncrementalSyncSchedulerHostedService(
        IServiceScopeFactory scopeFactory,
        IOptions<SchedulerOptions> options,
        TimeProvider time,
        ILogger<IncrementalSyncSchedulerHostedService> logger)
    {
        // Every dependency is checked up front so a misconfigured container fails at construction,
        // not on the first tick.
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _options.Value;
        if (opts.Disabled)
        {
            _logger.LogInformation("IncrementalSyncScheduler deshabilitado por config.");
            return;
        }

        // An early cancellation returns before the timer is created or any tick runs.
        try { await Task.Delay(InitialDelay, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // The interval is at least one minute, so zero or negative configuration cannot make the
        // timer spin.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, opts.TickIntervalMinutos)));
        // do/while runs the first tick right after the initial delay instead of waiting a full
        // interval.
        do
        {
            await RunTickSafeAsync(stoppingToken).ConfigureAwait(false);
        }
        while (await WaitNextAsync(timer, stoppingToken).ConfigureAwait(false));
    }

    private static async Task<bool> WaitNextAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }

    private async Task RunTickSafeAsync(CancellationToken ct)
    {
        try
        {
            await RunTickAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Una excepción de un tick no debe tumbar el host: loguear y seguir al próximo.
            _logger.LogError(ex, "IncrementalSyncScheduler: el tick falló — se reintenta en el próximo.");
        }
    }

    /// <summary>
    /// Ejecuta la lógica de un tick (expuesta interna para los tests con clock/colaborador
    /// inyectados). No hace nada si estamos fuera de la ventana Lima.
    /// </summary>
    internal async Task RunTickAsync(CancellationToken ct)
    {
        var opts = _options.Value;
        var nowUtc = _time.GetUtcNow();

        if (!EstaEnVentana(nowUtc, opts))
        {
            // Returning before the dedup reset means the set is cleared only at the first tick
            // inside the window on a new Lima day.
            return; // fuera de ventana Lima: nada que hacer.
        }

        // Reset del dedup en memoria al cambiar el día Lima (nueva ventana de sync).
        ResetVentanaSiCambioDeDia(nowUtc);

        await using var scope = _scopeFactory.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<GarbebexDbContext>();
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        var verifier = sp.GetRequiredService<ISolCredentialVerifier>();
        var breakers = sp.GetRequiredService<SourceBreakerRegistry>();
        var cceEnq = sp.GetRequiredService<ICceImportEnqueuer>();
        var sireEnq = sp.GetRequiredService<ISireImportEnqueuer>();

        var empresaIds = await db.Empresas
            .Select(e => e.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Candidatos de periodo: {actual, −1, −2, …, −N} de la fecha corriente en Lima.
        var hoyLima = DateOnly.FromDateTime(nowUtc.ToOffset(PeruOffset).DateTime);
        var candidatos = PeriodosCandidatos(hoyLima, opts.MesesHaciaAtras);

        foreach (var empresaId in empresaIds)
        {
            // Jitter determinista por empresa (hash → offset estable) para no ir todas
            // al mismo tiempo sin depender de la hora actual.
            try { await Task.Delay(JitterFor(empresaId, opts), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // Breaker SUNAT: si está abierto no se verifica la credencial.
            var breakerAllows = breakers.AllowsAttempt(Fuente.SunatSire)
                                && breakers.AllowsAttempt(Fuente.SunatCce);
            // When the breaker is open, the verifier is not called and the result is treated as
            // SUNAT degraded.
            var cred = breakerAllows
                ? await verifier.VerifyClaveAsync(empresaId, ct).ConfigureAwait(false)
                : ClaveVerificationResult.SunatNoDisponible;

            var accion = DecidirAccion(breakerAllows, cred);
            if (accion != AccionSync.Encolar)
            {
                // Sin encolar: sólo se deja constancia en el log.
                _logger.LogInformation("Scheduler empresa {Empresa}: {Accion} — no se encola.", empresaId, accion);
                continue;
            }

            // Encolar sólo los periodos sin job SIRE completado.
            var periodosSinImportar = await DetectarPeriodosConGapAsync(db, empresaId, candidatos, ct)
                .ConfigureAwait(false);

            foreach (var periodo in periodosSinImportar)
            {
                var dedupKey = $"{empresaId:N}|{periodo}";
                // HashSet.Add returns false for a key already present, which is the per-day skip.
                if (!_encoladosEnVentana.Add(dedupKey))
                {
                    continue; // ya encolado en esta ventana.
                }

                var ini = ParsearPrimerDia(periodo);
                // Example: 202402 gives 2024-02-01 to 2024-02-29.
                var fin = ini.AddMonths(1).AddDays(-1);

                // Sólo encola; el import lo hace el consumidor.
                await cceEnq.EnqueueAsync(empresaId, ini, fin, ct).ConfigureAwait(false);
                // The dedup key is added before these calls, so if enqueueing throws, that period
                // is not retried until the next Lima day.
                await sireEnq.EnqueueRceImportAsync(empresaId, periodo, ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Scheduler encoló sync empresa {Empresa} periodo {Periodo}.", empresaId, periodo);
            }
        }
    }

    /// <summary>
    /// Periodos de <paramref name="candidatos"/> que NO tienen ningún job SIRE de la empresa
    /// con <c>cod_estado_proceso</c> "03" (completado).
    /// </summary>
    private static async Task<IReadOnlyList<string>> DetectarPeriodosConGapAsync(
        GarbebexDbContext db,
        Guid empresaId,
        IReadOnlyList<string> candidatos,
        CancellationToken ct)
    {
        // Distinct and the hash set mean several completed SIRE jobs for one period count once.
        var materializados = (await db.SireJobs
            .Where(j => j.EmpresaId == empresaId
                     && j.CodEstadoProceso == "03"
                     && candidatos.Contains(j.PerTributario))
            .Select(j => j.PerTributario)
            .Distinct()
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);

        // Order of candidatos is kept, so the current month is queued first.
        return candidatos.Where(p => !materializados.Contains(p)).ToList();
    }

    /// <summary>Resetea la ventana de encolado al cambiar el día en Lima.</summary>
    private void ResetVentanaSiCambioDeDia(DateTimeOffset nowUtc)
    {
        var hoyLima = DateOnly.FromDateTime(nowUtc.ToOffset(PeruOffset).DateTime);
        if (hoyLima != _diaVentana)
        {
            _encoladosEnVentana.Clear();
            _diaVentana = hoyLima;
        }
    }

    /// <summary>Offset de jitter determinista y acotado en <c>[0, JitterMaxSegundos)</c>.</summary>
    private static TimeSpan JitterFor(Guid empresaId, SchedulerOptions opts)
    {
        if (opts.JitterMaxSegundos <= 0)
        {
            return TimeSpan.Zero;
        }

        // Guid.GetHashCode depends only on the Guid's value, so a company gets the same offset
        // every tick; the uint cast turns negative hashes into valid dividends.
        var hash = (uint)empresaId.GetHashCode();
        // Example: with JitterMaxSegundos 60, an offset between 0 and 59 seconds.
        var seconds = hash % (uint)opts.JitterMaxSegundos;
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Convierte un periodo <c>yyyymm</c> al primer día de ese mes (<c>YYYY-MM-01</c>).</summary>
    private static DateOnly ParsearPrimerDia(string yyyymm)
    {
        // Expects exactly six digits yyyyMM; other input throws here or in the DateOnly
        // constructor.
        var year = int.Parse(yyyymm[..4], CultureInfo.InvariantCulture);
        var month = int.Parse(yyyymm[4..], CultureInfo.InvariantCulture);
        return new DateOnly(year, month, 1);
    }

    /// <summary>
    /// <c>true</c> si <paramref name="utcNow"/> (convertido a Lima) cae dentro de la
    /// ventana [<see cref="SchedulerOptions.VentanaInicio"/>, <see cref="SchedulerOptions.VentanaFin"/>).
    /// Soporta ventana que cruza medianoche (<c>min &gt; max</c>).
    /// </summary>
    internal static bool EstaEnVentana(DateTimeOffset utcNow, SchedulerOptions opts)
    {
        var lima = utcNow.ToOffset(PeruOffset).TimeOfDay;
        var inicio = opts.VentanaInicio.ToTimeSpan();
        var fin = opts.VentanaFin.ToTimeSpan();

        // ventana no cruza medianoche (inicio <= fin): [inicio, fin)
        if (inicio <= fin)
        {
            // Example: with 01:00 to 05:00, 05:00 itself is outside; equal start and end give an
            // empty window.
            return lima >= inicio && lima < fin;
        }

        // ventana cruza medianoche: [inicio..24h) ∪ [0..fin)
        return lima >= inicio || lima < fin;
    }

    /// <summary>Tabla explícita de decisión según el breaker y el estado de la credencial SOL.</summary>
    internal static AccionSync DecidirAccion(bool breakerAllows, ClaveVerificationResult cred)
    {
        // An open breaker takes precedence over the credential result.
        if (!breakerAllows)
        {
            return AccionSync.DiferirPorBreaker;
        }

        // Any result other than the three listed, including SunatNoDisponible, defers as SUNAT
        // unavailable.
        return cred switch
        {
            ClaveVerificationResult.Valida => AccionSync.Encolar,
            ClaveVerificationResult.ClaveInvalida => AccionSync.AvisarCredInvalida,
            ClaveVerificationResult.SinCredencial => AccionSync.SkipSinCredencial,
            _ => AccionSync.DiferirSunatNoDisponible,
        };
    }

    /// <summary>
    /// Periodos candidatos (yyyyMM) desde <paramref name="hoy"/> hacia atrás:
    /// <c>{actual, −1, …, −N}</c>.
    /// </summary>
    internal static IReadOnlyList<string> PeriodosCandidatos(DateOnly hoy, int mesesHaciaAtras)
    {
        var candidatos = new List<string>();
        var cursor = new DateOnly(hoy.Year, hoy.Month, 1);
        // A negative lookback is treated as zero, so the current month is always a candidate; N
        // months back yields N+1 entries.
        for (int i = 0; i <= Math.Max(0, mesesHaciaAtras); i++)
        {
            candidatos.Add(cursor.ToString("yyyyMM", CultureInfo.InvariantCulture));
            cursor = cursor.AddMonths(-1);
        }

        return candidatos;
    }
}
