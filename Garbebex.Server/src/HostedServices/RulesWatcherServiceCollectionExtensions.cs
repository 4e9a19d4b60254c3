using System;
using System.Globalization;
using System.Net.Http;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Rules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Wiring del <see cref="RulesWatcherHostedService"/> en <c>Garbebex.Server</c>.
///
/// Toda esta configuración de watcher se resuelve por <b>variables de entorno directas</b>, NO por secciones
/// <c>IOptions</c>/<c>IConfiguration</c>.
///
/// Variables:
///   GARBEBEX_RELEASES_BASE_URL      — base URL del bucket de releases (default "https://releases.example").
///   GARBEBEX_RULES_POLL_MINUTES     — intervalo de poll en minutos (default 60).
///   GARBEBEX_RULES_WATCHER_DISABLED — "true" para no arrancar el loop de poll (default false/ausente).
///   GARBEBEX_RULES_STAGING_DIR      — directorio de staging (default %ProgramData%\Garbebex\rules\staging).
/// </summary>
public static class RulesWatcherServiceCollectionExtensions
{
    private const string ReleasesBaseUrlEnvVar = "GARBEBEX_RELEASES_BASE_URL";
    private const string PollMinutesEnvVar = "GARBEBEX_RULES_POLL_MINUTES";
    private const string DisabledEnvVar = "GARBEBEX_RULES_WATCHER_DISABLED";
    private const string StagingDirEnvVar = "GARBEBEX_RULES_STAGING_DIR";
    private const string DefaultReleasesBaseUrl = "https://releases.example";
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(30);

    public static IServiceCollection AddGarbebexRulesWatcher(this IServiceCollection services)
    {
        // Environment variables are read once, when services are registered. Changing them later
        // needs a restart.
        var options = ResolveOptions();
        services.AddSingleton(options);
        services.AddSingleton<RulesWatcherStatusHolder>();
        // TryAdd keeps any TimeProvider that was registered earlier, for example a fake clock in
        // tests.
        services.TryAddSingleton(TimeProvider.System);

        // The typed client gets this BaseAddress and timeout, so manifest and zip requests taking
        // longer than 30 seconds time out. That timeout surfaces as a cycle error, not as a
        // shutdown.
        services.AddHttpClient<IRulesUpdateClient, RulesUpdateClient>(http =>
        {
            http.BaseAddress = new Uri(ResolveBaseUrl());
            http.Timeout = HttpTimeout;
        });

        services.AddHostedService<RulesWatcherHostedService>();

        return services;
    }

    private static RulesWatcherOptions ResolveOptions()
    {
        // Intervalo de poll — default 60 min si GARBEBEX_RULES_POLL_MINUTES no está seteada o inválida.
        var pollInterval = TimeSpan.FromMinutes(60);
        var pollRaw = Environment.GetEnvironmentVariable(PollMinutesEnvVar);
        // Fractional and invariant-culture values are accepted, so "0.5" means 30 seconds. Zero,
        // negative or unparsable values keep the 60-minute default.
        if (!string.IsNullOrWhiteSpace(pollRaw) &&
            double.TryParse(pollRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var pollMinutes) &&
            pollMinutes > 0)
        {
            pollInterval = TimeSpan.FromMinutes(pollMinutes);
        }

        // Only "true", in any case, disables the loop. "1", "yes" or an empty value leave it
        // enabled.
        var disabled = string.Equals(
            Environment.GetEnvironmentVariable(DisabledEnvVar),
            "true", StringComparison.OrdinalIgnoreCase);

        var stagingRaw = Environment.GetEnvironmentVariable(StagingDirEnvVar);
        var stagingDir = string.IsNullOrWhiteSpace(stagingRaw)
            ? RulesWatcherOptions.DefaultStagingDirectory
            : stagingRaw;

        // InitialDelay is not read from the environment and keeps its 2-minute default.
        return new RulesWatcherOptions
        {
            PollInterval = pollInterval,
            StagingDirectory = stagingDir,
            Disabled = disabled,
        };
    }

    private static string ResolveBaseUrl()
    {
        var raw = Environment.GetEnvironmentVariable(ReleasesBaseUrlEnvVar);
        var baseUrl = string.IsNullOrWhiteSpace(raw) ? DefaultReleasesBaseUrl : raw;
        return baseUrl.TrimEnd('/') + "/";
    }
}
