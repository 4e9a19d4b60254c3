/*
 * Runs a periodic heartbeat to the Registry as a hosted service. ExecuteAsync drives a timer, and
 * each tick calls BeatAsync, which first completes a pending registration, then builds and sends
 * the heartbeat payload through its own RegistryRegistration, and finally records the tick time
 * and outcome. A failing tick is logged and recorded as "error" instead of stopping the loop; only
 * cancellation of the stopping token ends it.
 */
using Garbebex.Auth.Licensing;
using Garbebex.Domain;
using Garbebex.Domain.Registry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Heartbeat periódico al Registry cada <see cref="RegistryOptions.HeartbeatIntervalSeconds"/>.
/// Si el equipo aún no quedó registrado (<c>RegisteredAt</c> null tras un arranque sin red) reintenta
/// el alta antes del heartbeat. Cada tick guarda su resultado con
/// <see cref="IRegistryStateStore.SetLastHeartbeatAsync"/> ("ok" | "error").
/// </summary>
public sealed class HeartbeatBackgroundService : BackgroundService
{
    private readonly RegistryRegistration _registration;
    private readonly RegistryOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HeartbeatBackgroundService> _logger;

    public HeartbeatBackgroundService(
        IRegistryClient client,
        IRegistryStateStore stateStore,
        IMachineIdProvider machineId,
        LocalIpCollector localIps,
        IServiceScopeFactory scopeFactory,
        IOptions<RegistryOptions> options,
        TimeProvider timeProvider,
        ILogger<HeartbeatBackgroundService> logger,
        LicensingState? licensingState = null)
    {
        _registration = new RegistryRegistration(client, stateStore, machineId, localIps, scopeFactory, timeProvider, licensingState);
        _options = options.Value;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_options.Disabled) return;

        // The first beat happens one full interval after start, not immediately. Ticks follow the
        // injected TimeProvider, so advancing a substituted provider advances the beats.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.HeartbeatIntervalSeconds), _timeProvider);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                await BeatAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    internal async Task BeatAsync(CancellationToken ct)
    {
        var at = _timeProvider.GetUtcNow();
        string status;
        try
        {
            var state = await _registration.StateStore.GetAsync(ct).ConfigureAwait(false);
            // A missing state record also counts as unregistered. If that registration throws, no
            // heartbeat is sent on that tick and the status becomes "error".
            if (state?.RegisteredAt is null)
            {
                await _registration.RegisterAsync(ct).ConfigureAwait(false);
            }

            var payload = await _registration.BuildHeartbeatAsync(at, ct).ConfigureAwait(false);
            await _registration.Client.HeartbeatAsync(payload, ct).ConfigureAwait(false);
            status = "ok";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "registry_heartbeat_tick_failed");
            status = "error";
        }

        // This is a separate try so that a failing state write is only logged; otherwise the
        // exception would leave BeatAsync and end the loop in ExecuteAsync. Once the token is
        // cancelled, neither block catches, and the exception propagates.
        try
        {
            await _registration.StateStore.SetLastHeartbeatAsync(at, status, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "registry_heartbeat_state_write_failed status={Status}", status);
        }
    }
}
