using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Garbebex.Infrastructure.Logging;

namespace Garbebex.Server.Observability;

/// <summary>Lo que entra al bundle de diagnóstico (armado por <c>POST /admin/diagnostic-bundle</c>).</summary>
public sealed record BundleOptions(
    string LogsDir,
    string OutputDir,
    string AppVersion,
    string? RulesVersion,
    string MachineId,
    long UptimeSeconds,
    string WatcherStatus,
    IReadOnlyDictionary<string, string?> EnvironmentVariables);

/// <summary>
/// Arma un zip local con los logs del servidor y un <c>info.json</c> (versiones, machine id,
/// uptime, estado del watcher y variables de entorno con los secretos censurados por
/// <see cref="SecretScrubber"/>). Devuelve el path del zip; no lo envía a ningún lado.
/// </summary>
public sealed class DiagnosticBundleBuilder
{
    private readonly TimeProvider _time;

    public DiagnosticBundleBuilder(TimeProvider time) =>
        _time = time ?? throw new ArgumentNullException(nameof(time));

    public async Task<string> BuildAsync(BundleOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        Directory.CreateDirectory(options.OutputDir);
        var now = _time.GetUtcNow();
        var zipPath = Path.Combine(options.OutputDir, $"garbebex-diagnostic-{now:yyyyMMdd-HHmmss}.zip");

        await using var file = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);

        var info = new
        {
            generated_at = now,
            app_version = options.AppVersion,
            rules_version = options.RulesVersion,
            runtime = RuntimeInformation.FrameworkDescription,
            os = RuntimeInformation.OSDescription,
            machine_id = options.MachineId,
            uptime_seconds = options.UptimeSeconds,
            watcher_status = options.WatcherStatus,
            environment = options.EnvironmentVariables.ToDictionary(
                kv => kv.Key,
                kv => SecretScrubber.IsSensitiveName(kv.Key) && !string.IsNullOrEmpty(kv.Value)
                    ? SecretScrubber.Mask
                    : kv.Value is null ? null : SecretScrubber.Scrub(kv.Value)),
        };
        await using (var entry = zip.CreateEntry("info.json").Open())
        {
            await JsonSerializer.SerializeAsync(entry, info, new JsonSerializerOptions { WriteIndented = true }, ct)
                .ConfigureAwait(false);
        }

        if (Directory.Exists(options.LogsDir))
        {
            foreach (var log in Directory.EnumerateFiles(options.LogsDir, "*.log"))
            {
                // The server keeps writing its log (shared file), so it is read with write sharing.
                await using var src = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(src);
                var text = SecretScrubber.Scrub(await reader.ReadToEndAsync(ct).ConfigureAwait(false));
                await using var dst = new StreamWriter(zip.CreateEntry($"logs/{Path.GetFileName(log)}").Open());
                await dst.WriteAsync(text.AsMemory(), ct).ConfigureAwait(false);
            }
        }

        return zipPath;
    }
}
