/*
 * Maps a GET /health route that gathers the database, cache, registry heartbeat, licensing,
 * two-factor, audit, vault, rules, recent-error and source-breaker state into one HealthResponse
 * and returns it through Results.Ok. The top-level Status is "ok" only when the database and cache
 * checks both report "ok" and the registry status is ok, disabled or never_registered. No other
 * block changes it. Most secondary lookups sit in try/catch blocks, so a failing dependency shows
 * up as zeros, "not_verified" or "unknown" rather than as a failed request. The SOL audit
 * hash-chain verdict is cached in static fields that every request shares under a lock. Version
 * and memory details are exposed only in the Development environment.
 */
using Garbebex.Auth;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Auth.Licensing;
using Garbebex.Auth.Models.Audit;
using Garbebex.Auth.TwoFactor;
using Garbebex.Auth.Vault;
using Garbebex.Domain;
using Garbebex.Domain.Registry;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Cache;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Rules;
using Garbebex.Infrastructure.Observability;
using Garbebex.Infrastructure.Registry;
using Garbebex.Server.HealthChecks;
using Garbebex.Server.HostedServices;
using Garbebex.Server.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// The first nine members are required and the last five default to null, though the handler below
/// always supplies all fourteen.
/// </summary>
public sealed record HealthResponse(
    string Status,
    string Version,
    long UptimeSeconds,
    string MachineId,
    DatabaseHealth Database,
    CacheHealth Cache,
    AuthHealth Auth,
    RegistryHealth Registry,
    LicensingHealth Licensing,
    VaultHealth? Vault = null,
    TopLevelAuditHealth? Audit = null,
    RulesHealth? Rules = null,
    ErrorsHealth? Errors = null,
    SourcesHealth? Sources = null);

/// <summary>
/// Each value is a plain label: Sire and Cce come from the breaker snapshot, and SolCredential is
/// fixed by the handler.
/// </summary>
public sealed record SourcesHealth(string Sire, string Cce, string SolCredential);

public static class HealthEndpoint
{
    /// <summary>
    /// Age beyond which the cached SOL verdict is redone; the comparison is strict, so a verdict
    /// exactly 24h old is still reused.
    /// </summary>
    private static readonly TimeSpan SolChainReverifyInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Guards the two static fields below, which live for the whole process and are read and
    /// written by concurrent requests.
    /// </summary>
    private static readonly object SolChainCacheLock = new();
    /// <summary>
    /// Null until the first verification completes, which forces a verification on the first
    /// request that reaches the SOL block.
    /// </summary>
    private static DateTimeOffset? _solChainVerifiedAt;
    private static bool _solChainValid;

    /// <summary>
    /// Fallback used when the environment variable is unset, blank, unparsable, zero or negative.
    /// </summary>
    private const double DefaultRulesStaleHours = 6.0;
    private const string RulesStaleHoursEnvVar = "GARBEBEX_RULES_STALE_HOURS";

    public static IEndpointRouteBuilder MapHealthEndpoint(this IEndpointRouteBuilder app)
    {
        app.MapGet("/health", async (
            IDatabaseHealthService dbHealthSvc,
            IRedisHealthService cacheHealthSvc,
            IMachineIdProvider machineIdProvider,
            IRegistryStateStore registryStateStore,
            IOptions<RegistryOptions> registryOptions,
            AuthHealthCheck authHealthCheck,
            LicensingState licensingState,
            IMobileDeviceRepository deviceRepo,
            IAuthChallengeRepository challengeRepo,
            IServiceScopeFactory scopeFactory,
            IVaultStatusProvider vaultStatusProvider,
            IRulesEngine rulesEngine,
            RulesWatcherStatusHolder rulesWatcherStatus,
            RulesHealthMonitor rulesHealthMonitor,
            IErrorEventStore errorStore,
            SourceBreakerRegistry sourceBreakers,
            IHostEnvironment hostEnv,
            TimeProvider timeProvider,
            CancellationToken ct) =>
        {
            // Read from a process-wide stopwatch and truncated toward zero to whole seconds.
            var uptime = (long)StartupTime.ProcessStopwatch.Elapsed.TotalSeconds;

            // These two checks have no try/catch; their Status strings are the only database and
            // cache inputs to the top-level status.
            var dbCheck = await dbHealthSvc.CheckAsync(ct).ConfigureAwait(false);
            var cacheCheck = await cacheHealthSvc.CheckAsync(ct).ConfigureAwait(false);

            var machineId = await machineIdProvider.GetOrGenerateAsync(ct).ConfigureAwait(false);

            // Registry-state sub-block.
            var registryState = await registryStateStore.GetAsync(ct).ConfigureAwait(false);
            // Stays null when no heartbeat is stored; nothing clamps the delta, so a heartbeat
            // stamped in the future gives a negative number.
            long? secondsSinceLastHeartbeat = null;
            if (registryState.LastHeartbeatAt is { } lastHb)
            {
                var delta = timeProvider.GetUtcNow() - lastHb;
                secondsSinceLastHeartbeat = (long)delta.TotalSeconds;
            }

            string registryStatus;
            // The order of the branches matters: disabled wins over everything, and a failed
            // heartbeat ("error") wins over the registration and age checks.
            if (registryOptions.Value.Disabled)
            {
                registryStatus = "disabled";
            }
            else if (registryState.LastHeartbeatStatus is "error")
            {
                // A heartbeat run that could not reach success in the most recent
                // cycle is "degraded" on the health endpoint even if
                // last_heartbeat_at is still present.
                registryStatus = "degraded";
            }
            else if (registryState.RegisteredAt is null)
            {
                registryStatus = "never_registered";
            }
            else if (registryState.LastHeartbeatAt is { } hb)
            {
                var deltaSinceHb = timeProvider.GetUtcNow() - hb;
                // Three heartbeat intervals are allowed: with a 60s interval the limit is 180s, so
                // a heartbeat 181s old is "degraded" and one exactly 180s old is "ok".
                var ageLimit = registryOptions.Value.HeartbeatIntervalSeconds * 3;
                registryStatus = deltaSinceHb.TotalSeconds > ageLimit ? "degraded" : "ok";
            }
            else
            {
                // Registered but with no heartbeat recorded yet counts as healthy.
                registryStatus = "ok";
            }

            // Of the four registry statuses above, only "degraded" is missing here, so it is the
            // only one that pulls the top-level status down.
            string[] registryOkStatuses = [ "ok", "disabled", "never_registered" ];
            var isRegistryOk = registryOkStatuses.Contains(registryStatus);
            var status = (dbCheck.Status == "ok" && cacheCheck.Status == "ok" && isRegistryOk)
                ? "ok"
                : "degraded";

            // Gates every version string, memory figure and provider name below, so they appear
            // only in Development.
            var isDev = hostEnv.IsDevelopment();

            var dbHealth = new DatabaseHealth(
                Status: dbCheck.Status,
                MigrationsApplied: dbCheck.MigrationsApplied,
                PendingMigrationsCount: dbCheck.PendingMigrationsCount,
                PostgresVersion: isDev ? dbCheck.PostgresVersion : null,
                Timescaledb: isDev ? dbCheck.Timescaledb : null);

            var cacheHealth = new CacheHealth(
                Status: cacheCheck.Status,
                RedisVersion: isDev ? cacheCheck.RedisVersion : null,
                MemuraiVersion: isDev ? cacheCheck.MemuraiVersion : null,
                UsedMemoryBytes: isDev ? cacheCheck.UsedMemoryBytes : null);

            // T7.2: auth sub-block
            var authHealth = authHealthCheck.Build();

            var registryHealth = new RegistryHealth(
                Status: registryStatus,
                LastHeartbeatAt: registryState.LastHeartbeatAt,
                SecondsSinceLastHeartbeat: secondsSinceLastHeartbeat);

            // Licensing sub-block
            var licStatus = licensingState.Current;
            // Every field is copied from a single read of licensingState.Current, so the block
            // reflects one consistent snapshot.
            var licensingHealth = new LicensingHealth(
                Status: licStatus.State,
                Plan: licStatus.Plan,
                ExpiresAt: licStatus.ExpiresAt,
                DaysUntilExpiry: licStatus.DaysUntilExpiry,
                GraceDaysRemaining: licStatus.GraceDaysRemaining,
                Jti: licStatus.Jti);

            // Security metrics
            var devicesRegistered = 0;
            // Both counts start at 0. If the device count throws, the challenge count is never
            // attempted. If the challenge count throws, the device figure already read is kept.
            var pendingChallenges = 0;
            try
            {
                devicesRegistered = await deviceRepo.CountTotalAsync(ct).ConfigureAwait(false);
                pendingChallenges = await challengeRepo.CountPendingAsync(timeProvider.GetUtcNow(), ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Silently skip — security metrics are informational only
            }

            // Status is always "operational", even when both counts fell back to 0.
            var twoFactorHealth = new TwoFactorHealth(
                Status: "operational",
                DevicesRegistered: devicesRegistered,
                PendingChallenges: pendingChallenges);

            // The audit tables' row-level security shows a request without a user no rows, so the
            // audit figures are read on their own DbContext in the system scope.
            await using var auditScope = scopeFactory.CreateAsyncScope();
            // Resolved from auditScope, the same scope whose GarbebexDbContext is switched to
            // system scope below.
            var auditLog = auditScope.ServiceProvider.GetRequiredService<IAuthAuditLog>();
            var solAuditLog = auditScope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            // This is the total count from CountTotalAsync, and it is 0 on failure.
            var auditTotal = 0L;
            try
            {
                // The system scope must be applied before counting. If switching throws, the count
                // is skipped and auditTotal reports 0.
                await EmpresaScopeMiddleware.WithSystemScopeAsync(
                    auditScope.ServiceProvider.GetRequiredService<GarbebexDbContext>(), ct).ConfigureAwait(false);
                auditTotal = await auditLog.CountTotalAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Silently skip
            }

            // The auth audit chain is never verified here; only the SOL chain below is.
            var auditHealth = new AuditHealth(
                Status: "operational",
                TotalEvents: auditTotal,
                ChainValid: "not_verified");

            // sol_audit_log sub-block
            var solAuditTotal = 0L;
            // Typed as object so it can hold either the string "not_verified" or the boolean
            // verdict, and it is serialized as whichever it holds.
            object solValid = "not_verified";
            try
            {
                var solStats = await solAuditLog.GetStatsAsync(ct).ConfigureAwait(false);
                solAuditTotal = solStats.TotalEvents;

                // Re-verify the SOL chain at most once per 24h.
                DateTimeOffset? cachedAt;
                bool needsVerify;
                // The staleness decision is made under the lock but verification runs outside it.
                // Concurrent requests that all see a stale cache may each verify, and the last to
                // finish writes the cache.
                lock (SolChainCacheLock)
                {
                    cachedAt = _solChainVerifiedAt;
                    needsVerify = cachedAt is null ||
                        (timeProvider.GetUtcNow() - cachedAt.Value) > SolChainReverifyInterval;
                }

                if (needsVerify)
                {
                    // If the SOL log does not implement IHashChainAuditLog<SolEvent>, the cast
                    // throws and the catch below reports "not_verified".
                    var verification = await ((IHashChainAuditLog<Domain.Entities.SolEvent>)solAuditLog)
                        .VerifyChainAsync(maxEvents: null, cancellationToken: ct).ConfigureAwait(false);
                    lock (SolChainCacheLock)
                    {
                        _solChainValid = verification.Valid;
                        // Stamped after verification completes, so the 24h interval counts from
                        // the end of the run. A throwing verification leaves the cache untouched,
                        // and a later request tries again.
                        _solChainVerifiedAt = timeProvider.GetUtcNow();
                    }
                    // A freshly verified request reports the new verdict directly rather than
                    // rereading the shared field.
                    solValid = verification.Valid;
                }
                else
                {
                    bool cachedValid;
                    lock (SolChainCacheLock) { cachedValid = _solChainValid; }
                    // A cached result is reported as the boolean from the last verification, so a
                    // chain found invalid stays false until the next re-verification.
                    solValid = cachedValid;
                }
            }
            catch (Exception)
            {
                // Silently skip — DB may not be up yet.
                solValid = "not_verified";
            }

            var solAuditHealth = new SolAuditHealth(
                TotalEvents: solAuditTotal,
                ChainValid: solValid);

            // Vault sub-block (SealedAt / TPM availability / UnlockVia)
            VaultHealth? vaultHealth;
            // The fallback below reports Tpm.Available as false and both statuses as "unknown", so
            // callers cannot tell an unavailable TPM from an unready vault service.
            try
            {
                var vaultStatus = await vaultStatusProvider.GetCurrentAsync(ct).ConfigureAwait(false);
                vaultHealth = new VaultHealth(
                    Status: vaultStatus.Status,
                    SealedAt: vaultStatus.SealedAt,
                    Tpm: new VaultTpmHealth(
                        Available: vaultStatus.Tpm.Available,
                        Status: vaultStatus.Tpm.Status,
                        ProviderName: isDev ? vaultStatus.Tpm.ProviderName : null,
                        SealedAt: vaultStatus.Tpm.SealedAt),
                    UnlockVia: vaultStatus.UnlockVia);
            }
            catch (Exception)
            {
                // Vault service may not be ready yet (early in boot). Emit unknown.
                vaultHealth = new VaultHealth(
                    Status: "unknown",
                    SealedAt: null,
                    Tpm: new VaultTpmHealth(
                        Available: false,
                        Status: "unknown",
                        ProviderName: null,
                        SealedAt: null),
                    UnlockVia: null);
            }

            // Build final AuthHealth with 2FA + audit nested
            var authHealthWithNested = authHealth with
            {
                TwoFactor = twoFactorHealth,
                Audit = auditHealth
            };

            // Built synchronously with no try/catch around it.
            var rulesHealth = BuildRulesHealth(rulesEngine, rulesWatcherStatus, rulesHealthMonitor, timeProvider);

            // Errors sub-block — totals + last-10 summaries.
            ErrorsHealth errorsHealth;
            try
            {
                // Asks for the 10 most recent summaries and the total over the last 24 hours.
                var summary = await errorStore.GetSummaryAsync(
                    last: 10, window: TimeSpan.FromHours(24), cancellationToken: ct).ConfigureAwait(false);
                errorsHealth = new ErrorsHealth(
                    TotalLast24h: summary.TotalRecent,
                    Last: [.. summary.Last.Select(e => new ErrorsHealthItem(
                        e.OccurredAt, e.Level, e.Source, e.MessageRedacted, e.Count))]);
            }
            catch (Exception)
            {
                // On failure this reports a total of 0 and an empty list, which looks the same as
                // a quiet day.
                errorsHealth = new ErrorsHealth(0, Array.Empty<ErrorsHealthItem>());
            }

            // Sources sub-block — Sire / Cce / SOL credential.
            var sourcesSnapshot = sourceBreakers.HealthSnapshot();
            var sourcesHealth = new SourcesHealth(
                Sire: sourcesSnapshot["sire"],
                Cce: sourcesSnapshot["cce"],
                // The SOL credential is not checked by the backend.
                SolCredential: "not_checked");

            var healthResponse = new HealthResponse(
                Status: status,
                Version: Program.GetVersion(),
                UptimeSeconds: uptime,
                MachineId: machineId,
                Database: dbHealth,
                Cache: cacheHealth,
                Auth: authHealthWithNested,
                Registry: registryHealth,
                Licensing: licensingHealth,
                Vault: vaultHealth,
                Audit: new TopLevelAuditHealth(Sol: solAuditHealth),
                Rules: rulesHealth,
                Errors: errorsHealth,
                Sources: sourcesHealth);

            // Always answers 200, even when Status is "degraded", so monitors must read the Status
            // field rather than the HTTP code.
            return Results.Ok(healthResponse);
        });

        return app;
    }

    /// <summary>
    /// Builds the `rules` health block.
    /// A missing rules version reports a null Version and "no_rules" Status.
    /// </summary>
    private static RulesHealth BuildRulesHealth(
        IRulesEngine rulesEngine,
        RulesWatcherStatusHolder rulesWatcherStatus,
        RulesHealthMonitor rulesHealthMonitor,
        TimeProvider timeProvider)
    {
        // Read once, so the Version returned and the null check below agree even if the engine
        // swaps rules meanwhile.
        var version = rulesEngine.CurrentVersion;
        var watcher = rulesWatcherStatus.Current;

        // Stale threshold — configurable via GARBEBEX_RULES_STALE_HOURS (default 6h).
        var staleThreshold = ResolveRulesStaleThreshold();
        var now = timeProvider.GetUtcNow();

        string status;
        // Branch order sets priority: no_rules, then updating, then rollback, then stale, then ok.
        // For example, with a 6h threshold, a last check 7h ago, no watch running and no rollback
        // gives "stale". A null LastCheckAt never counts as stale.
        if (version is null)
        {
            status = "no_rules";
        }
        else if (rulesHealthMonitor.IsWatching ||
                 watcher.LastCheckResult == RulesWatcherCheckResult.UpdateStaged)
        {
            // Takes precedence over a recorded rollback, so a new update in flight hides an
            // earlier RolledBack outcome.
            status = "updating";
        }
        else if (rulesHealthMonitor.LastOutcome == RulesHealthOutcome.RolledBack)
        {
            status = "rollback";
        }
        else if (watcher.LastCheckAt is { } lastCheckAt &&
                 now - lastCheckAt > staleThreshold)
        {
            status = "stale";
        }
        else
        {
            status = "ok";
        }

        return new RulesHealth(
            Version: version,
            AppliedAt: rulesEngine.AppliedAt,
            Status: status,
            LastCheckAt: watcher.LastCheckAt,
            LastCheckResult: watcher.ResultLabel);
    }

    private static TimeSpan ResolveRulesStaleThreshold()
    {
        // Read on every call, so the threshold follows the current process environment without any
        // caching.
        var raw = Environment.GetEnvironmentVariable(RulesStaleHoursEnvVar);
        // Parsed with invariant culture and Float style: "1.5" gives 90 minutes. "1,5", "abc", "0"
        // and "-2" all fall through to the 6h default.
        if (!string.IsNullOrWhiteSpace(raw) &&
            double.TryParse(
                raw,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var hours) &&
            hours > 0)
        {
            return TimeSpan.FromHours(hours);
        }
        return TimeSpan.FromHours(DefaultRulesStaleHours);
    }
}
