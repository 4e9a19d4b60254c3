namespace Garbebex.Desktop.Services;

/// <summary>
/// Collects a diagnostic bundle for bug reports and support.
/// </summary>
public interface IDiagnosticsCollector
{
    /// <summary>
    /// Installed app version.
    /// </summary>
    string InstalledVersion { get; }

    /// <summary>
    /// Collects the diagnostic bundle.
    /// </summary>
    Task<DiagnosticsReport> CollectAsync(CancellationToken cancellationToken);
}
