/*
 * Deletes files older than thirty days from each tenant's processed folder under the inbox root,
 * once at startup and then every 24 hours. ExecuteAsync loops by calling SweepOnce and then
 * waiting on the stopping token. A failed sweep is only logged as a warning, so it never ends the
 * loop. InboxRoot is re-resolved on every access, so a configuration change applies from the next
 * sweep on.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// BackgroundService diario que limpia <c>%PROGRAMDATA%/Garbebex/inbox/{empresa}/processed/</c>
/// borrando archivos con más de <see cref="RetentionWindow"/>.
///
/// <para>Spec: ``docs/specs/cce-import.md §"Retención"`` — processed tiene
/// retención 30 días; pasado esto se borran. Corre cada 24h, el primer sweep al arrancar.</para>
/// </summary>
public sealed class ProcessedRetentionService : BackgroundService
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(30);

    private readonly IConfiguration _cfg;
    private readonly ILogger<ProcessedRetentionService> _logger;

    public ProcessedRetentionService(IConfiguration cfg, ILogger<ProcessedRetentionService> logger)
    {
        _cfg = cfg;
        _logger = logger;
    }

    /// <summary>
    /// Resolution order is the configuration key, then the environment variable, then
    /// CommonApplicationData/Garbebex/inbox; each step falls through to the next only when it
    /// yields null.
    /// </summary>
    private string InboxRoot => _cfg["Garbebex:ArchivoDigital:InboxRoot"]
        ?? Environment.GetEnvironmentVariable("GARBEBEX_ARCHIVO_INBOX_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "inbox");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "ProcessedRetentionService iniciado — sweep cada {Hours}h, window {Days}d",
            SweepInterval.TotalHours, RetentionWindow.TotalDays);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                SweepOnce();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ProcessedRetentionService: sweep falló");
            }

            try
            {
                // Task.Delay throws OperationCanceledException when the host stops, and breaking
                // here lets ExecuteAsync return normally instead of faulting.
                await Task.Delay(SweepInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Synchronous: itera <c>InboxRoot/{empresa}/processed/</c> borrando
    /// archivos con LastWriteTime &lt; now - <see cref="RetentionWindow"/>. Internal para
    /// que el tests pueda invocarlo sin tener que arrancar el BackgroundService.
    /// </summary>
    internal int SweepOnce()
    {
        // A missing root returns 0 instead of throwing when EnumerateDirectories runs, so an
        // absent inbox is a quiet no-op.
        if (!Directory.Exists(InboxRoot))
        {
            return 0;
        }

        // The cutoff is computed once per sweep in UTC and compared with LastWriteTimeUtc.
        // Example: a sweep on day 40 gives a cutoff of day 10, so a file written on day 9 is
        // deleted. A file written exactly at the cutoff is kept, because the test is strictly
        // less-than.
        var cutoff = DateTime.UtcNow - RetentionWindow;
        var removed = 0;

        // Each immediate subdirectory of the root counts as a tenant folder. Only files directly
        // inside its processed folder are checked; nested subfolders are ignored.
        foreach (var empresaDir in Directory.EnumerateDirectories(InboxRoot))
        {
            // processed/ vive dentro de cada empresa (sibling de {YYYY-MM}/).
            var processedDir = Path.Combine(empresaDir, "processed");
            if (Directory.Exists(processedDir))
            {
                foreach (var f in Directory.EnumerateFiles(processedDir, "*.*",
                             SearchOption.TopDirectoryOnly))
                {
                    // A file that cannot be read or deleted is logged and skipped without being
                    // counted, and the sweep continues with the remaining files.
                    try
                    {
                        var fi = new FileInfo(f);
                        if (fi.LastWriteTimeUtc < cutoff)
                        {
                            fi.Delete();
                            removed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "ProcessedRetentionService: no se pudo borrar {File}", f);
                    }
                }
            }
        }

        if (removed > 0)
        {
            _logger.LogInformation(
                "ProcessedRetentionService: {Removed} archivos viejos borrados.", removed);
        }

        return removed;
    }
}
