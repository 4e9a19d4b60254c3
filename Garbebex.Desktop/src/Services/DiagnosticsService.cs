using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Diagnostics collector for the Health surface: service status plus log tails
/// for the locally installed Garbebex services.
///
/// <para><b>Best-effort and read-only by design.</b> This collector
/// <b>observes only</b>: service state via <c>sc.exe</c>, a tail of the newest
/// Server log file, and a one-shot bounded query of service-related Windows
/// Event Log lines. Every piece fails soft — an access-denied or missing path
/// yields a short reason string for that item instead of throwing, so one
/// unreadable log never breaks the whole report. The <see cref="HealthPoller"/>
/// runs this same collector on every down tick, so the operator still sees it
/// without a manual refresh.</para>
/// </summary>
public sealed class DiagnosticsService : IDiagnosticsCollector
{
    /// <summary>This Desktop app's own version: from the assembly's
    /// informational version, falling back to the plain assembly version.</summary>
    public string InstalledVersion { get; } = ResolveInstalledVersion();

    /// <summary>Every Garbebex-owned Windows service this report checks, by
    /// service name. Order drives the report's listing order.</summary>
    private static readonly string[] GarbebexServices = ["postgres-garbebex", "redis-garbebex", "garbebex-server", "garbebex-scraper"];

    private const string ServerLogDir = @"C:\ProgramData\Garbebex\logs\server";
    private const int LogTailLines = 30;
    private const int EventTailLines = 12;
    private const int EventScanMax = 400;

    /// <summary>Substrings that mark an event as Garbebex-relevant, so the report
    /// does not print every unrelated app's or service's events.</summary>
    private static readonly string[] GarbebexEventTerms = ["garbebex", "postgres-garbebex", "redis-garbebex", "memurai", "Garbebex.Server", "garbebex-scraper"];

    public async Task<DiagnosticsReport> CollectAsync(CancellationToken cancellationToken)
    {
        var services = new List<ServiceStatus>(GarbebexServices.Length);
        foreach (var name in GarbebexServices)
        {
            // Services are queried one at a time, so the report keeps the GarbebexServices order.
            services.Add(await QueryServiceAsync(name, cancellationToken).ConfigureAwait(false));
        }

        var eventLines = ReadWindowsEventTail();
        var logLines = ReadServerLogTail();

        return new DiagnosticsReport(services, eventLines, logLines, DateTimeOffset.Now);
    }

    /// <summary>Reads the running entry assembly's version: prefers the
    /// informational version string (e.g. "0.1.0-alpha") over the plain
    /// assembly version.</summary>
    private static string ResolveInstalledVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is not null)
        {
            return informational;
        }
        // Assembly version can be null, so a fixed text keeps the version line present.
        return assembly.GetName().Version?.ToString() ?? "desconocida";
    }

    /// <summary>
    /// Runs <c>sc.exe query &lt;name&gt;</c> and parses the numeric
    /// <c>STATE</c> line. <c>sc.exe</c> ships with Windows.
    /// </summary>
    private static async Task<ServiceStatus> QueryServiceAsync(string name, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new ServiceStatus(name, "n/a (no Windows)", false);
        }

        try
        {
            var psi = new ProcessStartInfo("sc.exe", $"query \"{name}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return new ServiceStatus(name, "no se pudo consultar", false);
            }

            // Stdout is read fully before waiting for exit so a full pipe buffer cannot stall the
            // child process.
            var stdout = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);

            // Checked only after the process exits, since ExitCode is not available before.
            if (process.ExitCode != 0)
            {
                // A non-zero exit is the common case for a service that is
                // not installed, so surface it as readable text.
                return new ServiceStatus(name, "no instalado", false);
            }

            // Also matches the Spanish label because sc.exe prints localized field names; the
            // digits are the service-state code.
            var match = Regex.Match(stdout, @"(?:STATE|ESTADO)\s*:\s*(\d+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return new ServiceStatus(name, "estado desconocido", false);
            }

            var code = match.Groups[1].Value;
            var (text, running) = code switch
            {
                "1" => ("Detenido", false),
                "2" => ("Arrancando", false),
                "3" => ("Deteniéndose", false),
                "4" => ("Corriendo", true),
                _ => ($"código {code}", false),
            };
            return new ServiceStatus(name, text, running);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ServiceStatus(name, "error al consultar", false);
        }
    }

    /// <summary>
    /// Tails the newest <c>.log</c> file under the Server's log directory.
    /// Reads with <c>ReadWrite</c> sharing so the Server, which holds the
    /// file open for writing, is never blocked.
    /// </summary>
    private static string ReadServerLogTail()
    {
        try
        {
            if (!Directory.Exists(ServerLogDir))
            {
                return "";
            }

            // Picks the file with the latest write time, not the latest name, so the log the
            // Server is writing now wins; an empty directory falls through to the empty result.
            var newest = new DirectoryInfo(ServerLogDir)
                .GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (newest is null)
            {
                return "";
            }

            using var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Splitting on '\n' leaves any '\r' on each line, and a trailing newline yields an
            // empty last element, so the tail can hold one line fewer than LogTailLines of text;
            // TrimEnd below strips the leftover whitespace.
            var all = reader.ReadToEnd().Split('\n');
            // Keeps at most LogTailLines entries: a 100-line file returns elements 70..99, while a
            // 10-line file is returned whole.
            var tail = all.Length > LogTailLines ? all[^LogTailLines..] : all;
            return string.Join('\n', tail).TrimEnd();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "(no se pudo leer el log del servidor)";
        }
    }

    /// <summary>
    /// Bounded, one-shot read of recent service-related Windows Event Log
    /// lines: recent (last <c>86_400_000</c> ms) Service Control Manager lines
    /// and recent error/warning Application-channel lines, both only when
    /// their description mentions a Garbebex-ish term, ordered newest last, as a
    /// readable string. Read failures return an empty or short reason string
    /// rather than throwing.
    /// </summary>
    private static string ReadWindowsEventTail()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }

        try
        {
            var lines = new List<(DateTime When, string Text)>();

            // 1) Service Control Manager: service-state changes that mention
            //    a Garbebex-ish term.
            ReadChannel(
                channel: "System",
                xpath: $"*[System[Provider[@Name='Service Control Manager'] and TimeCreated[timediff(@SystemTime) <= {24L * 60 * 60 * 1000}]]]",
                requireGarbebexTerm: true,
                sink: lines);

            // 2) Application: only critical/error/warning lines whose
            //    description mentions a Garbebex-ish term, so unrelated app
            //    crashes do not drown the operator's view.
            ReadChannel(
                channel: "Application",
                xpath: $"*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {24L * 60 * 60 * 1000}]]]",
                requireGarbebexTerm: true,
                sink: lines);

            if (lines.Count == 0)
            {
                return "";
            }

            // Both channels are read newest first into one list, so sorting by time puts them in
            // order; TakeLast then keeps the newest EventTailLines with the newest last.
            var tail = lines
                .OrderBy(e => e.When)
                .TakeLast(EventTailLines)
                .Select(e => $"  {e.When:yyyy-MM-dd HH:mm:ss}  {e.Text}");
            return string.Join('\n', tail);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "(no se pudieron leer los eventos de Windows)";
        }
    }

    /// <summary>Reads one event channel into <paramref name="sink"/>, newest
    /// first, scanning at most <see cref="EventScanMax"/> events and keeping
    /// only those that pass the optional "Garbebex term" filter.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadChannel(
        string channel,
        string xpath,
        bool requireGarbebexTerm,
        List<(DateTime When, string Text)> sink)
    {
        try
        {
            // XPath keeps the scan server-side; reversing direction starts at
            // the newest event.
            var query = new EventLogQuery(channel, PathType.LogName, xpath)
            {
                ReverseDirection = true,
            };

            using var reader = new EventLogReader(query);
            // The scan stops at a fixed budget, whether or not the scanned
            // events pass the term filter.
            var scanned = 0;
            // The budget counts every event read, matched or not, so at most EventScanMax records
            // are formatted per channel even if none pass the term filter.
            for (var record = reader.ReadEvent(); record is not null && scanned < EventScanMax; record = reader.ReadEvent(), scanned++)
            {
                using var owned = record; // disposed each iteration (EventRecord is IDisposable)

                string message;
                try
                {
                    // FormatDescription can fail when the provider's message resources are
                    // missing; such an event is kept with an empty message, which then fails the
                    // term filter when one is required.
                    message = record.FormatDescription() ?? "";
                }
                catch (EventLogException)
                {
                    message = "";
                }

                if (requireGarbebexTerm && !GarbebexEventTerms.Any(t => message.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // TimeCreated is local time from the reader; a missing one falls back to now so
                // the entry still sorts near the newest.
                var when = record.TimeCreated ?? DateTime.Now;
                var level = record.LevelDisplayName ?? "";

                var flat = Regex.Replace(message, @"\s+", " ").Trim();
                // Caps each event at 200 characters plus an ellipsis so a single long message
                // cannot fill the report.
                if (flat.Length > 200)
                {
                    flat = flat[..200] + "…";
                }

                sink.Add((when, $"[{channel}/{level}] {flat}"));
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // Channel missing or not readable — read-only soft-fail, by design.
        }
    }
}
