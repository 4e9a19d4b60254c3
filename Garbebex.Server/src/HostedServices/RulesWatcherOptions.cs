using System;
using System.IO;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Parámetros de poll y staging del <see cref="RulesWatcherHostedService"/>.
/// Se leen de variables de entorno en el wiring; el binding se hace ahí en vez de IOptions.
/// </summary>
public sealed class RulesWatcherOptions
{
    /// <summary>
    /// Intervalo entre polls del manifiesto. Default 60 min (<c>GARBEBEX_RULES_POLL_MINUTES</c>).
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Espera antes del primer poll tras arrancar el proceso. Default 2 min.
    /// </summary>
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Directorio de staging donde se extrae el zip de reglas verificado antes de aplicarlo.
    /// Default: <c>%ProgramData%\Garbebex\rules\staging\</c> (<c>GARBEBEX_RULES_STAGING_DIR</c>).
    /// </summary>
    public string StagingDirectory { get; init; } = DefaultStagingDirectory;

    /// <summary>
    /// <c>true</c> desactiva completamente el loop de poll (<c>GARBEBEX_RULES_WATCHER_DISABLED=true</c>).
    /// El servicio sigue registrado; solo se desactiva el ciclo de detección automática de updates.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>
    /// This is computed on each access. CommonApplicationData depends on the OS, for example
    /// ProgramData on Windows.
    /// </summary>
    public static string DefaultStagingDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "rules", "staging");
}
