namespace Garbebex.Server.HostedServices;

/// <summary>
/// Resultado del último poll del <see cref="RulesWatcherHostedService"/>.
/// </summary>
public enum RulesWatcherCheckResult
{
    NeverChecked,
    UpToDate,
    UpdateStaged,
    Rejected,
    Unreachable,
}
