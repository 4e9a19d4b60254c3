/*
 * Runs the scraper binary's cce-sync command as a child process and turns its outcome into a
 * CceSyncResult. The binary path is resolved once in the constructor. Each RunAsync passes the
 * RUC, SOL user, document types, periods and staging directory as environment variables, writes
 * the key to stdin and closes it, then waits under a token that combines the caller's cancellation
 * with the timeout. A non-OK exit returns truncated stderr, while an OK exit parses stdout as a
 * JSON manifest. A stdin failure, timeout or cancellation kills the whole process tree and reports
 * Other.
 */
namespace Garbebex.Infrastructure.Cce;

using System.Diagnostics;
using System.Text.Json;
using Garbebex.Domain.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Subprocess wrapper que invoca <c>garbebex-scraper.exe cce-sync</c>
/// con la clave SOL por stdin. RUC + usuarioSol
/// viajan por env vars del proceso.
///
/// <para>El subproceso escribe XMLs a un staging dir (env <c>GARBEBEX_CCE_STAGING</c>)
/// y devuelve manifest JSON a stdout.</para>
/// </summary>
public sealed class CceSyncRunner : ICceSyncRunner
{
    private readonly string _binaryPath;
    private readonly ILogger<CceSyncRunner> _logger;

    public CceSyncRunner(IConfiguration cfg, ILogger<CceSyncRunner> logger)
    {
        _logger = logger;
        // If no binary is found, the runner cannot be constructed at all.
        _binaryPath = ScraperBinaryResolver.Resolve(cfg)
            ?? throw new InvalidOperationException(
                "garbebex-scraper.exe no encontrado. Configurar Garbebex:Scraper:BinaryPath, GARBEBEX_SCRAPER_BINARY o instalar Garbebex via MSI.");
    }

    public async Task<CceSyncResult> RunAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        string tiposCsv,
        string periodosCsv,
        string stagingDir,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruc);
        ArgumentException.ThrowIfNullOrEmpty(usuarioSol);
        ArgumentException.ThrowIfNullOrEmpty(periodosCsv);
        ArgumentException.ThrowIfNullOrEmpty(stagingDir);
        // An empty key returns ArgsMissing instead of throwing, unlike the arguments checked
        // above.
        if (string.IsNullOrEmpty(claveSol))
            return new CceSyncResult(CceLoginExitCode.ArgsMissing, 0, 0, null, "claveSol empty");

        var psi = new ProcessStartInfo
        {
            FileName = _binaryPath,
            Arguments = "cce-sync",
            RedirectStandardInput = true,
            StandardInputEncoding = CceStdinEncoding.Utf8NoBom,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["GARBEBEX_SUNAT_RUC"] = ruc;
        psi.Environment["GARBEBEX_SUNAT_USUARIO"] = usuarioSol;
        // A blank or whitespace tiposCsv falls back to "11".
        psi.Environment["GARBEBEX_CCE_TIPOS"] = string.IsNullOrWhiteSpace(tiposCsv) ? "11" : tiposCsv;
        psi.Environment["GARBEBEX_CCE_PERIODOS"] = periodosCsv;
        psi.Environment["GARBEBEX_CCE_STAGING"] = stagingDir;

        _logger.LogInformation(
            "CceSyncRunner: invocando subproceso ruc_redacted={Ruc} staging={Staging}",
            RedactRuc(ruc), stagingDir);

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Process.Start devolvió null");

        // The linked token cancels when either ct or the timeout fires, so both stop the flush,
        // the reads and the wait below.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            await process.StandardInput.WriteAsync(claveSol).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(linkedCts.Token).ConfigureAwait(false);
            // Closing stdin tells the child the key is complete.
            process.StandardInput.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CceSyncRunner: error escribiendo al stdin");
            TryKillTree(process);
            return new CceSyncResult(CceLoginExitCode.Other, 0, 0, null, "stdin write failed: " + ex.Message);
        }

        // Both pipes are drained before waiting for exit, so a child that fills a redirected
        // buffer does not stall while this method waits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
        var stderrTask = process.StandardError.ReadToEndAsync(linkedCts.Token);

        try
        {
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("CceSyncRunner: timeout/cancel — matando subproceso");
            TryKillTree(process);
            return new CceSyncResult(CceLoginExitCode.Other, 0, 0, null, "timeout or cancelled");
        }

        // These are awaited only after a normal exit; on the timeout path they are left unawaited.
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // The raw exit code is cast straight to the enum, so unknown values keep their number.
        var exitCode = (CceLoginExitCode)process.ExitCode;
        _logger.LogInformation(
            "CceSyncRunner: subproceso terminó exit={Exit} stdout_len={Out} stderr_len={Err}",
            exitCode, stdout.Length, stderr.Length);

        if (exitCode != CceLoginExitCode.OK)
        {
            return new CceSyncResult(exitCode, 0, 0, null, Truncate(stderr, 2048));
        }

        try
        {
            var (totalFound, totalDownloaded, dir) = ParseManifest(stdout);
            return new CceSyncResult(CceLoginExitCode.OK, totalFound, totalDownloaded, dir, null);
        }
        catch (JsonException jex)
        {
            _logger.LogError(jex, "CceSyncRunner: stdout no parsea como manifest JSON");
            return new CceSyncResult(CceLoginExitCode.Other, 0, 0, null,
                "manifest parse failed: " + jex.Message + ". stderr=" + Truncate(stderr, 1024));
        }
    }

    /// <summary>
    /// Example: results [{comprobantes:[a,b,c], downloaded:2}, {comprobantes:[], downloaded:0}]
    /// gives (3, 2, staging_dir). Missing or wrong-kind properties add nothing.
    /// </summary>
    private static (int totalFound, int totalDownloaded, string? dir) ParseManifest(string stdout)
    {
        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;
        string? dir = root.TryGetProperty("staging_dir", out var d) ? d.GetString() : null;

        int totalFound = 0;
        int totalDownloaded = 0;
        if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in results.EnumerateArray())
            {
                if (row.TryGetProperty("comprobantes", out var comps) && comps.ValueKind == JsonValueKind.Array)
                    totalFound += comps.GetArrayLength();
                if (row.TryGetProperty("downloaded", out var n) && n.ValueKind == JsonValueKind.Number)
                    totalDownloaded += n.GetInt32();
            }
        }
        return (totalFound, totalDownloaded, dir);
    }

    private static void TryKillTree(Process process)
    {
        // Exceptions are swallowed, for instance when the process exits between the check and the
        // kill.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch { /* best-effort */ }
    }

    private static string? Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // A 3000-character stderr with max 2048 becomes its first 2048 characters plus
        // "...[truncated]"; null or empty is returned as is.
        return s.Length <= max ? s : s[..max] + "...[truncated]";
    }

    private static string RedactRuc(string ruc)
    {
        if (ruc.Length < 6) return "***";
        // "12345678901" becomes "12***8901"; a value shorter than 6 characters is fully masked.
        return ruc[..2] + "***" + ruc[^4..];
    }
}
