using System;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Estado observable del <see cref="RulesWatcherHostedService"/>: la fecha del último check es la métrica
/// de detección de staleness del bundle activo de reglas.
/// </summary>
/// <param name="LastCheckAt">Fecha UTC del último poll (éxito o fallo); <c>null</c> si no ha corrido ninguno.</param>
/// <param name="LastCheckResult">Resultado del último poll.</param>
/// <param name="StagedVersion">
/// Versión extraída a staging (ya verificada) si el último ciclo detectó un update válido; <c>null</c> en
/// cualquier otro caso.
/// </param>
/// <param name="LastRejectionReason">
/// <c>reason</c> del último <c>RULES_UPDATE_REJECTED</c>; <c>null</c> si el último poll no terminó en rejection.
/// </param>
public sealed record RulesWatcherStatus(
    DateTimeOffset? LastCheckAt,
    RulesWatcherCheckResult LastCheckResult,
    string? StagedVersion,
    string? LastRejectionReason)
{
    /// <summary>
    /// Estado inicial del holder: aún no hay ningún ciclo de poll ejecutado.
    /// </summary>
    public static RulesWatcherStatus NeverChecked { get; } = new(
        LastCheckAt: null,
        LastCheckResult: RulesWatcherCheckResult.NeverChecked,
        StagedVersion: null,
        LastRejectionReason: null);

    /// <summary>
    /// Etiqueta textual del resultado: <c>up_to_date</c>, <c>update_staged</c>, <c>rejected</c>,
    /// <c>unreachable</c>, <c>never_checked</c>.
    /// </summary>
    public string ResultLabel => LastCheckResult switch
    {
        RulesWatcherCheckResult.UpToDate => "up_to_date",
        RulesWatcherCheckResult.UpdateStaged => "update_staged",
        RulesWatcherCheckResult.Rejected => "rejected",
        RulesWatcherCheckResult.Unreachable => "unreachable",
        _ => "never_checked",
    };
}

/// <summary>
/// Contenedor thread-safe del último <see cref="RulesWatcherStatus"/>. El watcher (BackgroundService) lo
/// actualiza; los consumidores lo leen. Vive como singleton en DI.
/// </summary>
public sealed class RulesWatcherStatusHolder
{
    /// <summary>
    /// Volatile publication makes each Set visible to readers as one whole record. Readers never
    /// see a mix of fields from two statuses.
    /// </summary>
    private volatile RulesWatcherStatus _current = RulesWatcherStatus.NeverChecked;

    public RulesWatcherStatus Current => _current;

    public void Set(RulesWatcherStatus status)
    {
        // A null status is refused, so Current is never null.
        ArgumentNullException.ThrowIfNull(status);
        _current = status;
    }
}
