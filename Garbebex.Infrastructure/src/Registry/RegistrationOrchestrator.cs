/*
 * Registers this machine with the Registry once at host start and holds the payload building that
 * the heartbeat shares. RegistrationOrchestrator makes a single attempt through
 * RegistryRegistration.RegisterAsync. That call sends the machine id, tunnel URL, local IPs,
 * version and license plan, and only then stores the registration time. HeartbeatBackgroundService
 * builds its own RegistryRegistration from the same services and reads that stored time to decide
 * whether to register again.
 */
using System.Reflection;
using Garbebex.Auth.Licensing;
using Garbebex.Domain;
using Garbebex.Domain.Registry;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Alta del equipo en el Registry al arrancar: un <see cref="IRegistryClient.RegisterAsync"/> y,
/// si sale bien, <see cref="IRegistryStateStore.SetRegisteredAsync"/>. Un fallo solo se loguea
/// (el Registry nunca rompe el arranque local); el heartbeat reintenta el alta.
/// </summary>
public sealed class RegistrationOrchestrator : BackgroundService
{
    private readonly RegistryRegistration _registration;
    private readonly RegistryOptions _options;
    private readonly ILogger<RegistrationOrchestrator> _logger;

    public RegistrationOrchestrator(
        IRegistryClient client,
        IRegistryStateStore stateStore,
        IMachineIdProvider machineId,
        LocalIpCollector localIps,
        IServiceScopeFactory scopeFactory,
        IOptions<RegistryOptions> options,
        TimeProvider timeProvider,
        ILogger<RegistrationOrchestrator> logger,
        LicensingState? licensingState = null)
    {
        _registration = new RegistryRegistration(client, stateStore, machineId, localIps, scopeFactory, timeProvider, licensingState);
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_options.Disabled)
        {
            _logger.LogInformation("registry_disabled — no se registra el equipo.");
            return;
        }

        try
        {
            // There is only one attempt here. Any failure other than cancellation is logged, and
            // the stored registration time stays unset.
            await _registration.RegisterAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "registry_register_at_start_failed — el heartbeat reintentará.");
        }
    }
}

/// <summary>
/// Arma los payloads del Registry y hace el alta; lo comparten el orquestador y el heartbeat.
/// </summary>
internal sealed class RegistryRegistration(
    IRegistryClient client,
    IRegistryStateStore stateStore,
    IMachineIdProvider machineId,
    LocalIpCollector localIps,
    IServiceScopeFactory scopeFactory,
    TimeProvider timeProvider,
    LicensingState? licensingState)
{
    /// <summary>
    /// Read once per process from the entry assembly's informational version. Falls back to "0.0.0"
    /// when there is no entry assembly or no such attribute.
    /// </summary>
    private static readonly string Version =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    public IRegistryClient Client => client;
    public IRegistryStateStore StateStore => stateStore;

    public async Task RegisterAsync(CancellationToken ct)
    {
        var id = await machineId.GetOrGenerateAsync(ct).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        // The plan is empty when no LicensingState was injected. The same id feeds both the
        // payload and the tunnel URL, and the same timestamp is sent and then stored.
        await client.RegisterAsync(
            new RegistrationPayload(id, TunnelUrl(id), localIps.Collect(), Version, licensingState?.Current.Plan ?? string.Empty, now),
            ct).ConfigureAwait(false);
        // Runs only after the client call returns, so a failed send leaves RegisteredAt null and
        // the next heartbeat tick retries the registration.
        await stateStore.SetRegisteredAsync(now, ct).ConfigureAwait(false);
    }

    public async Task<HeartbeatPayload> BuildHeartbeatAsync(DateTimeOffset at, CancellationToken ct)
    {
        var id = await machineId.GetOrGenerateAsync(ct).ConfigureAwait(false);
        return new HeartbeatPayload(id, TunnelUrl(id), localIps.Collect(), Version, await CountUsersOnlineAsync(at, ct).ConfigureAwait(false), at);
    }

    /// <summary>Usuarios distintos con una sesión no revocada ni vencida.</summary>
    private async Task<int> CountUsersOnlineAsync(DateTimeOffset at, CancellationToken ct)
    {
        // Each count gets a new async scope, so every query has its own DbContext, disposed when
        // the method returns.
        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        // A session expiring exactly at the tick time no longer counts. A user with several live
        // sessions counts once: three sessions belonging to two users give 2.
        return await db.Sessions.AsNoTracking()
            .Where(s => s.RevokedAt == null && s.ExpiresAt > at)
            .Select(s => s.UserId).Distinct().CountAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// URL pública del equipo a través del relay (<c>GARBEBEX_RELAY_CONNECT_URL</c>, la misma
    /// derivación que da al móvil MobileBindEndpoints); vacía si el relay no está configurado.
    /// </summary>
    private static string TunnelUrl(string id)
    {
        var connect = Environment.GetEnvironmentVariable("GARBEBEX_RELAY_CONNECT_URL");
        // Returns empty when the connect URL is missing or blank, or when GARBEBEX_RELAY_DISABLED
        // equals "true" in any letter case. Both payloads then carry an empty URL.
        if (string.IsNullOrWhiteSpace(connect)
            || string.Equals(Environment.GetEnvironmentVariable("GARBEBEX_RELAY_DISABLED"), "true", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        // WebSocket schemes become their HTTP equivalents, a trailing /connect segment is cut,
        // trailing slashes are trimmed and the machine id is appended as the last path segment.
        var baseUrl = connect
            .Replace("wss://", "https://", StringComparison.OrdinalIgnoreCase)
            .Replace("ws://", "http://", StringComparison.OrdinalIgnoreCase);
        if (baseUrl.EndsWith("/connect", StringComparison.OrdinalIgnoreCase))
            baseUrl = baseUrl[..^"/connect".Length];
        return $"{baseUrl.TrimEnd('/')}/{id}";
    }
}
