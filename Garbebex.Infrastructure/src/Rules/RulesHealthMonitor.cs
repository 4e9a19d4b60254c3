/*
 * Watches a freshly applied rules set for a time window by running the engine's health check at
 * intervals. At the end of the window it confirms the update by deleting its backup, or it rolls
 * back after three consecutive failed checks. BeginWatchAsync registers an ActiveWatch under a
 * semaphore, marking any unfinished earlier watch as canceled, then runs a loop that ticks, checks
 * the deadline and waits on the injected TimeProvider. Each ActiveWatch tick counts failures and
 * calls RollbackAsync at the threshold, which quarantines the current folder, restores from the
 * backup or a retained sibling folder, and reloads the engine. Window and interval come from
 * minute-valued environment variables, falling back to 10 and 2 minutes.
 */
using System.Globalization;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Rules;

public sealed class RulesHealthMonitor : IDisposable
{
    /// <summary>
    /// Both variables are read once, by the public constructor; decimal values such as "0.5" are
    /// accepted, while blank, unparsable, zero or negative values fall back to the defaults below.
    /// </summary>
    public const string WindowMinutesEnvVar = "GARBEBEX_RULES_HEALTH_WINDOW_MINUTES";
    public const string CheckIntervalMinutesEnvVar = "GARBEBEX_RULES_HEALTH_CHECK_MINUTES";

    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Reaching this many failures in a row triggers rollback; the rollback log and audit payload
    /// report this constant rather than the watch's own counter.
    /// </summary>
    public const int FailureThreshold = 3;

    private readonly IRulesEngine _rulesEngine;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RulesHealthMonitor> _logger;
    private readonly TimeSpan _window;
    private readonly TimeSpan _checkInterval;
    private readonly IServiceScopeFactory? _auditScopeFactory;
    /// <summary>
    /// Kept after the watch completes, so IsWatching turns false while CurrentConsecutiveFailures
    /// still shows the final count of that watch.
    /// </summary>
    private ActiveWatch? _activeWatch;

    public RulesHealthMonitor(
        IRulesEngine rulesEngine,
        TimeProvider timeProvider,
        ILogger<RulesHealthMonitor> logger,
        IServiceScopeFactory? auditScopeFactory = null)
        : this(rulesEngine, timeProvider, logger, ResolveWindow(), ResolveCheckInterval(), auditScopeFactory)
    {
    }

    /// <summary>
    /// Window and interval are stored unchecked; with a zero window the loop confirms right after
    /// its first tick, because the deadline equals the start time.
    /// </summary>
    internal RulesHealthMonitor(
        IRulesEngine rulesEngine,
        TimeProvider timeProvider,
        ILogger<RulesHealthMonitor> logger,
        TimeSpan window,
        TimeSpan checkInterval,
        IServiceScopeFactory? auditScopeFactory = null)
    {
        ArgumentNullException.ThrowIfNull(rulesEngine);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _rulesEngine = rulesEngine;
        _timeProvider = timeProvider;
        _logger = logger;
        _window = window;
        _checkInterval = checkInterval;
        _auditScopeFactory = auditScopeFactory;
    }

    /// <summary>Ventana de vigilancia total tras un apply (ej. 10 minutos en producción).</summary>
    public TimeSpan Window => _window;

    /// <summary>Intervalo entre health checks durante la ventana (ej. 2 minutos en producción).</summary>
    public TimeSpan CheckInterval => _checkInterval;

    /// <summary>True mientras hay un apply bajo vigilancia y no se decidió confirmación ni rollback.</summary>
    public bool IsWatching => _activeWatch is { Completed: false };

    /// <summary>Fallos consecutivos del health check en la ventana actual (0 si no hay ventana activa).</summary>
    public int CurrentConsecutiveFailures => _activeWatch?.ConsecutiveFailures ?? 0;

    /// <summary>Último outcome terminado; null si nunca hubo ventana o sigue en curso.</summary>
    public RulesHealthOutcome? LastOutcome { get; private set; }

    /// <summary>
    /// Guards only the swap of _activeWatch; the watch loop runs outside it, so a second
    /// BeginWatchAsync can cancel a running watch.
    /// </summary>
    private readonly SemaphoreSlim _watchGate = new(1, 1);

    /// <summary>
    /// Inicia la vigilancia de un apply recién realizado por <see cref="IRulesUpdateApplier"/>.
    /// Retorna cuando termina la ventana: Confirmed, RolledBack o Canceled.
    /// </summary>
    public async Task<RulesHealthOutcome> BeginWatchAsync(RulesApplyResult apply, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(apply);

        ActiveWatch watch;
        // If ct is canceled while waiting here, the exception escapes before any watch exists and
        // LastOutcome is left unchanged.
        await _watchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_activeWatch is { Completed: false } previous)
            {
                _logger.LogWarning(
                    "rules_health_monitor_concurrent_watch — ventana activa para v\"{Previous}\" cancelada al arrancar vigilancia de v\"{New}\".",
                    previous.Apply.AppliedVersion,
                    apply.AppliedVersion);
                // This only flags the old watch; its loop notices after its current delay ends,
                // its tick returns early, and its BeginWatchAsync returns Canceled.
                await previous.CancelAsync().ConfigureAwait(false);
            }

            // The deadline is StartedAt plus the window, e.g. start 12:00 with a 10-minute window
            // gives 12:10.
            watch = new ActiveWatch(apply, _timeProvider.GetUtcNow());
            _activeWatch = watch;
        }
        finally
        {
            _watchGate.Release();
        }

        _logger.LogInformation(
            "rules_health_monitor_watch_started — version=\"{Version}\" window={Window} interval={Interval}.",
            apply.AppliedVersion,
            _window,
            _checkInterval);

        try
        {
            // An exception from RollbackAsync inside a tick propagates out of here to the caller
            // after the finally runs.
            return await RunWatchLoopAsync(watch, ct).ConfigureAwait(false);
        }
        finally
        {
            // Sin outcome registrado en el watch, la ventana cuenta como cancelada.
            LastOutcome = watch.Outcome ?? RulesHealthOutcome.Canceled;
        }
    }

    /// <summary>
    /// Confirma la actualización: borra el backup, deja el RuleSet definitivo. Idempotente
    /// — segunda invocación sobre un backup ya borrado es no-op silencioso.
    /// </summary>
    public Task ConfirmUpdateAsync(RulesApplyResult apply)
    {
        ArgumentNullException.ThrowIfNull(apply);

        // A null BackupPath means the apply had no previous set; a missing directory covers a
        // repeated call.
        if (apply.BackupPath is not null && Directory.Exists(apply.BackupPath))
        {
            try
            {
                Directory.Delete(apply.BackupPath, recursive: true);
                _logger.LogInformation(
                    "RULES_UPDATE_CONFIRMED — version=\"{Version}\" backup=\"{Backup}\" borrado. El update quedó definitivo.",
                    apply.AppliedVersion,
                    apply.BackupPath);
            }
            catch (IOException ex)
            {
                // Failures are only logged and the method still completes; ApplyAsync later
                // removes a leftover backup when the current folder also exists.
                _logger.LogWarning(
                    ex,
                    "rules_confirm_backup_delete_failed — backup '{Backup}' no se pudo borrar; se intentará en el próximo apply.",
                    apply.BackupPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning(
                    ex,
                    "rules_confirm_backup_delete_unauthorized — sin permisos para borrar '{Backup}'.",
                    apply.BackupPath);
            }
        }
        else
        {
            _logger.LogInformation(
                "RULES_UPDATE_CONFIRMED — version=\"{Version}\" (sin backup previo).",
                apply.AppliedVersion);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rollback a la versión anterior tras 3 health checks consecutivos fallidos: el
    /// set actual va a cuarentena, se restaura la fuente (backup o copia del set previo
    /// retenido) y se recarga el motor.
    /// </summary>
    public async Task RollbackAsync(RulesApplyResult apply, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(apply);

        // When no source exists nothing on disk changes and the method returns normally, so a
        // calling tick still records RolledBack.
        var source = ResolveRollbackSource(apply);
        if (source is null)
        {
            _logger.LogError(
                "RULES_ROLLBACK_FAILED — version=\"{Version}\" no tiene backup ni copia retenida; no hay desde dónde restaurar. Intervención manual requerida.",
                apply.AppliedVersion);
            return;
        }

        try
        {
            // 1) Mover el RuleSet fallido a cuarentena para diagnóstico post-mortem.
            if (Directory.Exists(apply.CurrentPath))
            {
                // The suffix is a 17-digit UTC timestamp down to milliseconds from the
                // TimeProvider, keeping repeated rollbacks in separate folders.
                var quarantinePath = $"{apply.CurrentPath}.rolledback-{_timeProvider.GetUtcNow().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)}";
                Directory.Move(apply.CurrentPath, quarantinePath);
                _logger.LogWarning(
                    "rules_rollback_quarantined — set defectuoso v\"{Version}\" movido a '{Quarantine}'.",
                    apply.AppliedVersion,
                    quarantinePath);
            }

            // 2) Restaurar la fuente: el backup del apply se mueve de vuelta a su sitio;
            //    la copia retenida del set previo se copia sin consumirla.
            if (string.Equals(source, apply.BackupPath, StringComparison.Ordinal))
            {
                // Moving consumes the backup, so a later ConfirmUpdateAsync finds none; the
                // quarantine move above must run first, since Directory.Move fails when the
                // destination exists.
                Directory.Move(source, apply.CurrentPath);
            }
            else
            {
                // CurrentPath was moved away or never existed, so the copy fills a fresh folder
                // and the retained folder stays usable for later rollbacks.
                CopyDirectory(source, apply.CurrentPath);
            }

            // 3) Recargar el motor desde el RuleSet anterior.
            await _rulesEngine.ReloadAsync(apply.CurrentPath, ct).ConfigureAwait(false);

            // The target version is read after the reload, so it shows what the engine actually
            // loaded.
            _logger.LogWarning(
                "RULES_ROLLBACK — version=\"{From}\" -> \"{To}\" tras {Failures} health checks consecutivos fallidos. Fuente de restauración: '{Source}'.",
                apply.AppliedVersion,
                _rulesEngine.CurrentVersion,
                FailureThreshold,
                source);

            // Not awaited: the audit write runs in the background and its errors are only logged.
            PersistAuditAsync("RULES_ROLLED_BACK", new Dictionary<string, object?>
            {
                ["from"] = apply.AppliedVersion,
                ["to"] = _rulesEngine.CurrentVersion,
                ["consecutive_failures"] = FailureThreshold,
                ["rolled_back_at"] = _timeProvider.GetUtcNow()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "rules_rollback_error — fallo restaurando v\"{Previous}\" desde '{Source}'. Intervención manual requerida en '{Current}'.",
                apply.PreviousVersion,
                source,
                apply.CurrentPath);
            // Rethrown after logging, so a rollback started by a tick ends the watch loop with
            // this exception and no Outcome.
            throw;
        }
    }

    /// <summary>Solo tests: arranca una ventana sin esperar a que <c>BeginWatchAsync</c> termine.</summary>
    internal void RegisterWatchForTest(RulesApplyResult apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        // Bypasses the semaphore and starts no loop; ticks are then driven by TickForTestAsync.
        _activeWatch = new ActiveWatch(apply, _timeProvider.GetUtcNow());
    }

    /// <summary>Solo tests: ejecuta un tick de health check sincrónico.</summary>
    internal async Task<bool> TickForTestAsync(CancellationToken ct)
    {
        // Returns true while the watch stays open, false once this tick rolled it back or it was
        // already completed.
        var watch = _activeWatch ?? throw new InvalidOperationException(
            "TickForTestAsync: no hay ventana activa. Llamar a RegisterWatchForTest o BeginWatchAsync primero.");
        await watch.TickAsync(this, ct).ConfigureAwait(false);
        if (watch.Completed)
        {
            if (watch.Outcome is { } o)
            {
                LastOutcome = o;
            }

            return false;
        }

        return true;
    }

    /// <summary>Solo tests: confirma anticipadamente si la ventana ya cerró cronológicamente.</summary>
    internal async Task<bool> CheckDeadlineForTestAsync()
    {
        var watch = _activeWatch ?? throw new InvalidOperationException(
            "CheckDeadlineForTestAsync: no hay ventana activa.");
        if (watch.Completed)
        {
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        // Returns true before the deadline, e.g. start 12:00, window 10 min: at 12:09:59 it
        // returns true, and at 12:10 it confirms.
        if (now < watch.StartedAt + _window)
        {
            return true;
        }

        await ConfirmUpdateAsync(watch.Apply).ConfigureAwait(false);
        watch.Outcome = RulesHealthOutcome.Confirmed;
        watch.Completed = true;
        LastOutcome = RulesHealthOutcome.Confirmed;
        return false;
    }

    private async Task<RulesHealthOutcome> RunWatchLoopAsync(ActiveWatch watch, CancellationToken ct)
    {
        // Fixed once at start, so slow ticks or recoveries never extend the window.
        var deadline = watch.StartedAt + _window;

        while (true)
        {
            // Checked before every tick, so a token canceled between waits stops the loop without
            // running another health check.
            if (ct.IsCancellationRequested)
            {
                watch.Outcome = RulesHealthOutcome.Canceled;
                watch.Completed = true;
                return RulesHealthOutcome.Canceled;
            }

            // The first tick runs immediately at watch start, before any wait.
            await watch.TickAsync(this, ct).ConfigureAwait(false);
            if (watch.Completed)
            {
                return watch.Outcome!.Value;
            }

            var now = _timeProvider.GetUtcNow();
            var remaining = deadline - now;
            // The deadline check follows the tick, so the final check runs at or after the
            // deadline and a healthy result there confirms.
            if (remaining <= TimeSpan.Zero)
            {
                await ConfirmUpdateAsync(watch.Apply).ConfigureAwait(false);
                watch.Outcome = RulesHealthOutcome.Confirmed;
                watch.Completed = true;
                return RulesHealthOutcome.Confirmed;
            }

            // The wait is the smaller of interval and remaining time; with ticks taking no time, a
            // 10-minute window and 3-minute interval tick at minutes 0, 3, 6, 9 and 10, then
            // confirm.
            var waitFor = _checkInterval < remaining ? _checkInterval : remaining;
            try
            {
                // The TimeProvider overload lets a fake clock advance the loop without real
                // waiting.
                await Task.Delay(waitFor, _timeProvider, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token is caught; other exceptions from the delay
                // propagate.
                watch.Outcome = RulesHealthOutcome.Canceled;
                watch.Completed = true;
                return RulesHealthOutcome.Canceled;
            }
        }
    }

    /// <summary>
    /// The backup wins over the retained folder, e.g. CurrentPath "/rules/current" with
    /// PreviousVersion "1.4" falls back to "/rules/v1.4" only when no backup directory exists.
    /// </summary>
    private static string? ResolveRollbackSource(RulesApplyResult apply)
    {
        // Caso 1: el apply respaldó el set previo y el backup sigue ahí.
        if (apply.BackupPath is not null && Directory.Exists(apply.BackupPath))
        {
            return apply.BackupPath;
        }

        // Caso 2: retención del set anterior como carpeta hermana 'v<version>' junto a CurrentPath.
        if (apply.PreviousVersion is null)
        {
            return null;
        }

        var parent = Path.GetDirectoryName(apply.CurrentPath);
        // The parent is empty when CurrentPath has no directory part, so no sibling folder can be
        // built.
        if (string.IsNullOrEmpty(parent))
        {
            return null;
        }

        var retained = Path.Combine(parent, $"v{apply.PreviousVersion}");
        return Directory.Exists(retained) ? retained : null;
    }

    /// <summary>
    /// Copies files only, so empty subfolders are not recreated; files already in the destination
    /// are overwritten and extra ones are left.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            var targetDir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            File.Copy(file, target, overwrite: true);
        }
    }

    private static TimeSpan ResolveWindow() =>
        ResolveMinutesEnv(WindowMinutesEnvVar) ?? DefaultWindow;

    private static TimeSpan ResolveCheckInterval() =>
        ResolveMinutesEnv(CheckIntervalMinutesEnvVar) ?? DefaultCheckInterval;

    private static TimeSpan? ResolveMinutesEnv(string envVar)
    {
        var raw = Environment.GetEnvironmentVariable(envVar);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // The invariant culture without thousands separators means "1.5" gives 90 seconds while
        // "1,5" fails and yields null.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes) && minutes > 0)
        {
            return TimeSpan.FromMinutes(minutes);
        }

        return null;
    }

    /// <summary>
    /// Per-apply state shared by the loop, the test helpers and CancelAsync; Completed and Outcome
    /// are set together once the watch ends.
    /// </summary>
    private sealed class ActiveWatch
    {
        public ActiveWatch(RulesApplyResult apply, DateTimeOffset startedAt)
        {
            Apply = apply;
            StartedAt = startedAt;
        }

        public RulesApplyResult Apply { get; }
        public DateTimeOffset StartedAt { get; }
        public int ConsecutiveFailures { get; private set; }
        public bool Completed { get; set; }
        public RulesHealthOutcome? Outcome { get; set; }

        public async Task TickAsync(RulesHealthMonitor monitor, CancellationToken ct)
        {
            // A completed watch runs no more health checks, which is how a canceled watch's loop
            // ends quietly.
            if (Completed)
            {
                return;
            }

            var sample = monitor._rulesEngine.RunHealthCheck();
            if (sample.AllValid)
            {
                if (ConsecutiveFailures > 0)
                {
                    monitor._logger.LogDebug(
                        "rules_health_monitor_recovered — version=\"{Version}\" tras {Failures} fallo(s) reseteo el contador.",
                        Apply.AppliedVersion,
                        ConsecutiveFailures);
                }

                // Any valid sample resets the count, so fail, fail, pass, fail leaves it at 1, not
                // 3.
                ConsecutiveFailures = 0;
                return;
            }

            ConsecutiveFailures++;
            monitor._logger.LogWarning(
                "rules_health_monitor_check_failed — version=\"{Version}\" failures={Failures}/{Threshold} (igv={Igv} ret={Ret} doc={Doc} loaded={Loaded}).",
                Apply.AppliedVersion,
                ConsecutiveFailures,
                FailureThreshold,
                sample.IgvRateValid,
                sample.RetentionRatesValid,
                sample.DocumentTypesValid,
                sample.RulesLoaded);

            // The third failure in a row triggers rollback; with the default 2-minute interval,
            // failures at minutes 0, 2 and 4 roll back at minute 4.
            if (ConsecutiveFailures >= FailureThreshold)
            {
                // Outcome and Completed are set only after RollbackAsync returns; if it throws,
                // the watch stays incomplete.
                await monitor.RollbackAsync(Apply, ct).ConfigureAwait(false);
                Outcome = RulesHealthOutcome.RolledBack;
                Completed = true;
            }
        }

        public Task CancelAsync()
        {
            // Only sets flags; a loop sleeping in Task.Delay keeps waiting until its delay ends.
            Outcome = RulesHealthOutcome.Canceled;
            Completed = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Releases only the semaphore; an active watch is not canceled.
    /// </summary>
    public void Dispose() => _watchGate.Dispose();

    /// <summary>
    /// Persistencia best-effort de eventos de rollback. Fire-and-forget;
    /// nunca interrumpe el flujo de rollback.
    /// </summary>
    private void PersistAuditAsync(string eventType, IReadOnlyDictionary<string, object?> payload)
    {
        if (_auditScopeFactory is null)
        {
            return;
        }

        // The scope is created inside the background task, so the audit log comes from its own
        // scope; a missing IRulesAuditLog skips the write silently, and CancellationToken.None
        // keeps the write independent of the rollback's token.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _auditScopeFactory.CreateAsyncScope();
                var log = scope.ServiceProvider.GetService<IRulesAuditLog>();
                if (log is null)
                {
                    return;
                }

                var json = System.Text.Json.JsonSerializer.Serialize(payload);
                await log.AppendAsync(new RulesEvent
                {
                    EventType = eventType,
                    PayloadJson = json
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // best-effort
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "rules_monitor_audit_persist_failed event_type={EventType} error={Error}.",
                    eventType, ex.GetType().Name);
            }
        });
    }
}
