/*
 * Runs as a hosted background loop that keeps the shared LicensingState in step with the license
 * JWT stored on disk, and also serves on-demand issue requests through RequestIssueAsync. At start
 * it loads the stored token once. On each tick it waits the configured interval and then calls
 * EvaluateAsync, which validates the token locally, renews it near expiry, and moves to grace or
 * grace-expired when renewal fails after expiry. Issued or renewed licenses are written to the
 * repository first and to the file second. Each operation resolves its client, repository and
 * audit log from a fresh scope, and audit events are best-effort.
 */
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.Licensing;

public sealed class LicenseManager : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly LicenseStorage _storage;
    private readonly LicensingState _state;
    private readonly IOptionsMonitor<GarbebexLicensingOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseManager> _logger;

    /// <summary>
    /// Counts renew attempts that failed with HttpRequestException since the last success. A
    /// successful issue or renew resets it, and so does a tick where the license is beyond the
    /// renew threshold. It only feeds the log and the audit payload.
    /// </summary>
    private int _consecutiveRenewFailures;

    public LicenseManager(
        IServiceScopeFactory scopeFactory,
        LicenseStorage storage,
        LicensingState state,
        IOptionsMonitor<GarbebexLicensingOptions> options,
        TimeProvider time,
        ILogger<LicenseManager> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Boot — carrega estado do disco antes de iniciar o loop, nunca paga latência.
        await ReloadFromDiskAsync(stoppingToken).ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Options are re-read on each iteration, so a change to Bypass or to the intervals
                // takes effect once the current delay ends. The delay comes before EvaluateAsync,
                // so the first renew check happens one full interval after start.
                var opts = _options.CurrentValue;
                var interval = opts.Bypass ? opts.BypassWarnInterval : opts.CheckInterval;
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
                await EvaluateAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either the delay or EvaluateAsync ends the loop. Any other
                // exception is logged and the loop waits for the next interval.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "license_manager_loop_error");
            }
        }
    }

    /// <summary>
    /// Returns the status it also stores in LicensingState. In bypass mode it touches neither
    /// storage nor network. A stored token that validates locally and has more than
    /// RenewThresholdDays left is reused. In every other case a new license is issued, including
    /// when the token is invalid or close to expiry. Only HttpRequestException becomes
    /// WorkerUnreachable; other exceptions reach the caller.
    /// </summary>
    public async Task<LicensingStatus> RequestIssueAsync(string machineId, string ownerJwt, CancellationToken cancellationToken)
    {
        if (_options.CurrentValue.Bypass)
        {
            return SetAndReturn(LicensingStatus.Bypass());
        }

        // Se já persistiu uma licença válida, evita re-bater no Worker.
        var existing = _storage.Read();
        if (!string.IsNullOrEmpty(existing))
        {
            // This scope serves only the local check and is disposed before the issue path creates
            // its own.
            using var scope = _scopeFactory.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<ILicensingClient>();
            var validation = client.ValidateLocally(existing);
            if (validation.IsValid && validation.License is not null)
            {
                var daysLeft = DaysUntilExpiry(validation.License);
                // Example: with a threshold of 7, a token with 10 days left returns Active, while
                // one with exactly 7 days left falls through and a new license is issued.
                if (daysLeft > _options.CurrentValue.RenewThresholdDays)
                {
                    return SetAndReturn(LicensingStatus.Active(validation.License, daysLeft));
                }
            }
        }

        try
        {
            // Cada request cria seu próprio scope — IHttpClientFactory + repository
            // não podem ser resolvidos do root scope.
            using var scope = _scopeFactory.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<ILicensingClient>();
            var repo = scope.ServiceProvider.GetRequiredService<ILicenseRepository>();
            var license = await client.IssueAsync(machineId, ownerJwt, cancellationToken).ConfigureAwait(false);
            // PersistAsync writes the repository row before the file, so if the repository throws,
            // the previous license file stays in place.
            await PersistAsync(license, repo, cancellationToken).ConfigureAwait(false);
            // A freshly issued license also clears the renew failure count used by the loop.
            _consecutiveRenewFailures = 0;
            await EmitAuditAsync("LICENSING_ISSUED", new
            {
                jti = license.Jti,
                plan = license.Plan,
                expiresAt = license.ExpiresAt,
                machineId,
            }, cancellationToken).ConfigureAwait(false);
            return SetAndReturn(LicensingStatus.Active(license, DaysUntilExpiry(license)));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "licensing_issue_failed");
            // This cannot throw out of the handler, because EmitAuditAsync catches its own
            // failures.
            await EmitAuditAsync("LICENSING_WORKER_UNREACHABLE", new { error = ex.Message, phase = "issue" }, cancellationToken).ConfigureAwait(false);
            return SetAndReturn(LicensingStatus.WorkerUnreachable(ex.Message));
        }
    }

    // Carrega o JWT do disco na partida e define o estado inicial (sem latência no caminho do request).
    internal Task ReloadFromDiskAsync(CancellationToken cancellationToken)
    {
        var opts = _options.CurrentValue;
        if (opts.Bypass)
        {
            _logger.LogWarning("licensing_bypass_active — DO NOT USE IN PRODUCTION");
            _state.Set(LicensingStatus.Bypass());
            return Task.CompletedTask;
        }

        // A missing file, a read error and an empty file all come back null or empty, and all map
        // to NoLicenseYet.
        var rawJwt = _storage.Read();
        if (string.IsNullOrEmpty(rawJwt))
        {
            _state.Set(LicensingStatus.NoLicenseYet());
            return Task.CompletedTask;
        }

        using var scope = _scopeFactory.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<ILicensingClient>();
        var validation = client.ValidateLocally(rawJwt);
        // Any failed validation, including expiry, gives NoLicenseYet here. Only EvaluateAsync
        // tries the expired-token grace path, so an expired license can reach Grace on the first
        // tick.
        if (!validation.IsValid || validation.License is null)
        {
            _logger.LogWarning("license_invalid_at_boot reason={Reason} — solicitar reissue", validation.Reason);
            _state.Set(LicensingStatus.NoLicenseYet());
            return Task.CompletedTask;
        }

        _state.Set(LicensingStatus.Active(validation.License, DaysUntilExpiry(validation.License)));
        _logger.LogInformation(
            "license_loaded plan={Plan} jti={Jti} expires_at={Exp}",
            validation.License.Plan,
            validation.License.Jti,
            validation.License.ExpiresAt);
        return Task.CompletedTask;
    }

    // Tick periódico — decide entre renew, grace ou expired. Gated por RenewThresholdDays.
    internal async Task EvaluateAsync(CancellationToken cancellationToken)
    {
        var opts = _options.CurrentValue;
        if (opts.Bypass)
        {
            _logger.LogWarning("licensing_bypass_active — DO NOT USE IN PRODUCTION");
            _state.Set(LicensingStatus.Bypass());
            return;
        }

        var rawJwt = _storage.Read();
        if (string.IsNullOrEmpty(rawJwt))
        {
            _state.Set(LicensingStatus.NoLicenseYet());
            return;
        }

        // One scope covers validation, renewal, persistence and MarkExpiredAsync for this tick.
        using var scope = _scopeFactory.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<ILicensingClient>();
        var repo = scope.ServiceProvider.GetRequiredService<ILicenseRepository>();

        var validation = client.ValidateLocally(rawJwt);
        LicenseJwt license;
        if (validation.IsValid && validation.License is not null)
        {
            license = validation.License;
        }
        else if (validation.Reason == "expired")
        {
            // The claims are read from the raw token so that its expiry date can drive the grace
            // arithmetic below.
            license = TryParseExpiredJwt(rawJwt);
            if (license is null)
            {
                _state.Set(LicensingStatus.NoLicenseYet());
                return;
            }
        }
        else
        {
            _state.Set(LicensingStatus.NoLicenseYet());
            return;
        }

        var days = DaysUntilExpiry(license);
        // Example: with a threshold of 7 and 10 days left, the state is set to Active and the
        // client is not called. At 7 days or fewer, a renew is attempted on every tick until one
        // succeeds.
        if (days > opts.RenewThresholdDays)
        {
            // Ainda longe do vencimento — sem renew e sem audit.
            _consecutiveRenewFailures = 0;
            _state.Set(LicensingStatus.Active(license, days));
            return;
        }

        try
        {
            // Renewal sends the token currently on disk. On success, PersistAsync replaces the
            // file, so the next tick reads the renewed token.
            var renewed = await client.RenewAsync(rawJwt, cancellationToken).ConfigureAwait(false);
            await PersistAsync(renewed, repo, cancellationToken).ConfigureAwait(false);
            _consecutiveRenewFailures = 0;
            await EmitAuditAsync("LICENSING_RENEWED", new
            {
                jti = renewed.Jti,
                previousJti = license.Jti,
                plan = renewed.Plan,
                newExpiresAt = renewed.ExpiresAt,
            }, cancellationToken).ConfigureAwait(false);
            _state.Set(LicensingStatus.Active(renewed, DaysUntilExpiry(renewed)));
            return;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is handled here. The method then falls through and decides
            // between grace and Active from the old license.
            _consecutiveRenewFailures++;
            _logger.LogWarning(ex, "license_renew_failed consecutive={Count}", _consecutiveRenewFailures);
            await EmitAuditAsync("LICENSING_WORKER_UNREACHABLE", new
            {
                error = ex.Message,
                phase = "renew",
                consecutiveFailures = _consecutiveRenewFailures,
            }, cancellationToken).ConfigureAwait(false);
        }

        // days is floored, so a license with less than one day left already counts as 0 and enters
        // this block. One that expired half a day ago counts as -1.
        if (days <= 0)
        {
            // Example: GraceDays 7 and days -3 give 4 remaining grace days; days -7 gives 0, which
            // ends grace.
            var graceRemaining = opts.GraceDays + days;
            if (graceRemaining <= 0)
            {
                // The stored file is unchanged after a failed renew, so while renewal keeps
                // failing, this runs again on every later tick.
                await repo.MarkExpiredAsync(license.Jti, cancellationToken).ConfigureAwait(false);
                await EmitAuditAsync("LICENSING_GRACE_EXPIRED", new
                {
                    jti = license.Jti,
                    plan = license.Plan,
                    reason = "renew_failed_grace_exhausted",
                }, cancellationToken).ConfigureAwait(false);
                _state.Set(LicensingStatus.GraceExpired(license, "renew_failed_grace_exhausted"));
                return;
            }

            // This audit event is emitted on every tick spent in grace, not only on the first.
            await EmitAuditAsync("LICENSING_GRACE_ENTERED", new
            {
                jti = license.Jti,
                plan = license.Plan,
                graceRemainingDays = graceRemaining,
                reason = "renew_failed_in_grace",
            }, cancellationToken).ConfigureAwait(false);
            _state.Set(LicensingStatus.Grace(license, graceRemaining, "renew_failed_in_grace"));
            return;
        }

        // Renewal failed but the license has not yet expired (days from 1 up to the threshold). It
        // stays Active on the old token, and the next tick retries.
        _state.Set(LicensingStatus.Active(license, days));
    }

    /// <summary>
    /// Maps the license to a repository entity with Status "active"; Features and MaxEmpresas are
    /// not carried over. The file is written only after CreateAsync completes.
    /// </summary>
    private async Task PersistAsync(LicenseJwt license, ILicenseRepository repo, CancellationToken cancellationToken)
    {
        var entity = new License
        {
            Jti = license.Jti,
            Jwt = license.Jwt,
            Plan = license.Plan,
            IssuedAt = license.IssuedAt,
            ExpiresAt = license.ExpiresAt,
            Status = "active",
        };
        await repo.CreateAsync(entity, cancellationToken).ConfigureAwait(false);
        _storage.Write(license.Jwt);
    }

    /// <summary>
    /// Floors the remaining time using the injected TimeProvider's clock. For example, 2.9 days
    /// left gives 2, and 0.5 days past expiry gives -1.
    /// </summary>
    private int DaysUntilExpiry(LicenseJwt license)
    {
        var remaining = license.ExpiresAt - _time.GetUtcNow();
        return (int)Math.Floor(remaining.TotalDays);
    }

    /// <summary>
    /// Decodes the claims with ReadJwtToken and fills in defaults: plan "FREE" when the claim is
    /// absent or not a string, an empty jti, the system clock (not the injected TimeProvider) for a
    /// missing iat, no features and MaxEmpresas 1. Any exception returns null, which EvaluateAsync
    /// checks for.
    /// </summary>
    private static LicenseJwt TryParseExpiredJwt(string rawJwt)
    {
        // Token expirado ainda pode entrar em grace; só os claims básicos são suficientes.
        try
        {
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwt = handler.ReadJwtToken(rawJwt);
            var plan = jwt.Payload.TryGetValue("plan", out var p) && p is string pl ? pl : "FREE";
            var jti = jwt.Id ?? string.Empty;
            var iat = jwt.IssuedAt == DateTime.MinValue
                ? DateTimeOffset.UtcNow
                : new DateTimeOffset(jwt.IssuedAt, TimeSpan.Zero);
            // ValidTo is a UTC DateTime, so a zero offset is applied directly.
            var exp = new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero);
            return new LicenseJwt(rawJwt, plan, jti, iat, exp, Array.Empty<string>(), 1);
        }
        catch (Exception)
        {
            return null!;
        }
    }

    private LicensingStatus SetAndReturn(LicensingStatus status)
    {
        // Keeps the returned status and the shared state the same object.
        _state.Set(status);
        return status;
    }

    /// <summary>
    /// Each event opens its own scope to resolve IAuthAuditLog. The payload is serialized to JSON
    /// and passed through PiiRedactionFormatter.Redact before AppendAsync. Every exception is
    /// caught and logged, including cancellation during the append.
    /// </summary>
    private async Task EmitAuditAsync(string eventType, object payload, CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var log = scope.ServiceProvider.GetRequiredService<IAuthAuditLog>();
            await log.AppendAsync(new AuthEvent
            {
                EventType = eventType,
                PayloadJson = PiiRedactionFormatter.Redact(JsonSerializer.Serialize(payload)),
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Audit é best-effort — falha aqui não deve derrubar o BackgroundService.
            _logger.LogWarning(ex, "licensing_audit_emit_failed event_type={EventType}", eventType);
        }
    }
}
