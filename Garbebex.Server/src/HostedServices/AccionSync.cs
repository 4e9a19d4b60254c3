namespace Garbebex.Server.HostedServices;

/// <summary>
/// Decisión del <see cref="IncrementalSyncSchedulerHostedService"/> para una empresa en un tick.
/// </summary>
public enum AccionSync
{
    Encolar,
    DiferirPorBreaker,
    AvisarCredInvalida,
    SkipSinCredencial,
    DiferirSunatNoDisponible,
}
