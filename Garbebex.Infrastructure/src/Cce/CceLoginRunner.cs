/*
 * Runs the scraper executable as a child process to log in, and turns its stdout into a session
 * result. The binary path is resolved once in the constructor, which throws if no candidate file
 * exists. RunAsync passes RUC and user through environment variables, writes the password to
 * redirected stdin and closes it, then reads stdout and stderr concurrently while waiting for exit
 * under a combined caller and timeout token. An exit code other than OK returns truncated stderr;
 * exit OK parses stdout via ParseSession, and JSON parse failures, stdin failures and timeouts map
 * to the Other code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Domain.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Cce;

// Subproceso `garbebex-scraper.exe cce-login` que devuelve por stdout la sesión
// (JWT + F5 cookies). La clave viaja por stdin, NUNCA por CLI args ni env.
//
// Binary lookup precedence:
//   1. config "Garbebex:Scraper:BinaryPath"
//   2. env "GARBEBEX_SCRAPER_BINARY"
//   3. %ProgramFiles%\Garbebex\scraper\garbebex-scraper.exe o %ProgramFiles%\Garbebex\bin\garbebex-scraper.exe
public sealed class CceLoginRunner : ICceLoginRunner
{
    private readonly string _binaryPath;
    private readonly ILogger<CceLoginRunner> _logger;

    public CceLoginRunner(IConfiguration cfg, ILogger<CceLoginRunner> logger)
    {
        _logger = logger;
        // ResolveBinaryPath returns null when no candidate exists, so construction fails
        // immediately rather than at the first login.
        _binaryPath = ResolveBinaryPath(cfg)
            ?? throw new InvalidOperationException(
                "garbebex-scraper.exe no encontrado. Configurar Garbebex:Scraper:BinaryPath, GARBEBEX_SCRAPER_BINARY o instalar Garbebex via MSI.");
    }

    public async Task<CceLoginResult> RunAsync(
        string ruc, string usuarioSol, string claveSol,
        TimeSpan timeout, CancellationToken ct)
    {
        // An empty or null RUC or user throws, whereas an empty password is returned as
        // ArgsMissing without starting any process.
        ArgumentException.ThrowIfNullOrEmpty(ruc);
        ArgumentException.ThrowIfNullOrEmpty(usuarioSol);

        if (string.IsNullOrEmpty(claveSol))
        {
            return new CceLoginResult(CceLoginExitCode.ArgsMissing, null, "claveSol empty");
        }

        // UseShellExecute must be false for stream redirection and the Environment dictionary to
        // apply; the BOM-less stdin encoding keeps a byte-order mark from preceding the password
        // on the pipe.
        var psi = new ProcessStartInfo
        {
            FileName = _binaryPath,
            Arguments = "cce-login",
            RedirectStandardInput = true,
            StandardInputEncoding = CceStdinEncoding.Utf8NoBom,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Data NO-secret via env. clave SOLO via stdin (no logueable).
        psi.Environment["GARBEBEX_SUNAT_RUC"] = ruc;
        psi.Environment["GARBEBEX_SUNAT_USUARIO"] = usuarioSol;

        // Only the redacted RUC is logged; the user and password never reach the log.
        _logger.LogInformation(
            "CceLoginRunner: invocando subproceso ruc_redacted={Ruc}",
            RedactRuc(ruc));

        // Process.Start can return null when no new process is started, which is treated as an
        // error rather than a login result.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start devolvió null");

        // The timeout starts counting here, after launch, and covers the stdin write, the reads
        // and the wait; cancelling either token cancels the linked one.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // 1. Escribe clave + cierra stdin.
        try
        {
            // WriteAsync takes no token, so only the flush is cancellable. Closing stdin marks end
            // of input so the child can finish reading the password.
            await process.StandardInput.WriteAsync(claveSol).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(linkedCts.Token).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CceLoginRunner: error escribiendo al stdin del subproceso");
            // The child is killed before returning so it does not linger waiting on a broken
            // stdin.
            TryKillTree(process);
            return new CceLoginResult(CceLoginExitCode.Other, null, $"stdin write failed: {ex.Message}");
        }

        // 2. Lee stdout/stderr EN PARALELO. stdout = JSON; stderr = log.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
        // Both reads start before waiting for exit, because a child that fills an undrained pipe
        // buffer blocks and WaitForExitAsync would never return.
        var stderrTask = process.StandardError.ReadToEndAsync(linkedCts.Token);

        try
        {
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and timeout both land here and produce the same result.
            _logger.LogWarning("CceLoginRunner: timeout/cancel — matando subproceso");
            TryKillTree(process);
            return new CceLoginResult(CceLoginExitCode.Other, null, "timeout or cancelled");
        }

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // The raw exit code is cast straight to the enum, so a code with no named member still
        // differs from OK and is returned as is.
        var exitCode = (CceLoginExitCode)process.ExitCode;
        _logger.LogInformation(
            "CceLoginRunner: subproceso terminó exit={Exit} stdout_len={Out} stderr_len={Err}",
            exitCode, stdout.Length, stderr.Length);

        if (exitCode != CceLoginExitCode.OK)
        {
            // Stderr is capped at 2048 characters: 3000 characters become the first 2048 followed
            // by ...[truncated].
            return new CceLoginResult(exitCode, null, Truncate(stderr, 2048));
        }

        try
        {
            var session = ParseSession(stdout);
            return new CceLoginResult(CceLoginExitCode.OK, session, null);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "CceLoginRunner: subproceso exitOK pero stdout no parsea como JSON");
            return new CceLoginResult(CceLoginExitCode.Other, null,
                $"json parse failed: {ex.Message}. stderr={Truncate(stderr, 1024)}");
        }
    }

    /// <summary>
    /// jwt_token, jwt_exp and user_agent are read with GetProperty and so must be present, while
    /// module_url, jwt_audience and f5_cookies are optional and default to empty. A null jwt_token
    /// throws JsonException so the caller reports a parse failure, whereas a null user_agent
    /// becomes an empty string.
    /// </summary>
    private static CceSessionResult ParseSession(string stdout)
    {
        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;

        var jwt = root.GetProperty("jwt_token").GetString()
            ?? throw new JsonException("jwt_token missing");
        var jwtExp = root.GetProperty("jwt_exp").GetInt64();
        var ua = root.GetProperty("user_agent").GetString() ?? "";
        var moduleUrl = root.TryGetProperty("module_url", out var mu) ? mu.GetString() ?? "" : "";

        var audience = new System.Collections.Generic.List<string>();
        // A non-array jwt_audience is ignored entirely, and null entries inside the array are
        // skipped.
        if (root.TryGetProperty("jwt_audience", out var aud) && aud.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in aud.EnumerateArray())
            {
                var s = a.GetString();
                if (s is not null) audience.Add(s);
            }
        }

        var cookies = new System.Collections.Generic.List<SessionCookie>();
        if (root.TryGetProperty("f5_cookies", out var cs) && cs.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in cs.EnumerateArray())
            {
                // Each cookie element must carry name and value; domain and path may be absent and
                // then stay null.
                var name = c.GetProperty("name").GetString() ?? "";
                var value = c.GetProperty("value").GetString() ?? "";
                var domain = c.TryGetProperty("domain", out var d) ? d.GetString() : null;
                var path = c.TryGetProperty("path", out var p) ? p.GetString() : null;
                cookies.Add(new SessionCookie(name, value, domain, path));
            }
        }

        return new CceSessionResult(jwt, jwtExp, audience, cookies, ua, moduleUrl);
    }

    /// <summary>
    /// Kills the child and its descendants if it is still running; any exception, such as the
    /// process exiting between the check and the kill, is swallowed so the caller can still return
    /// its result.
    /// </summary>
    private static void TryKillTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max
            ? s
            : s[..max] + "...[truncated]";

    /// <summary>
    /// An 11-character RUC such as 20123456789 becomes 20***6789; anything shorter than 6
    /// characters becomes ***.
    /// </summary>
    private static string RedactRuc(string ruc) =>
        ruc.Length >= 6 ? ruc[..2] + "***" + ruc[^4..] : "***";

    /// <summary>
    /// A configured or environment path whose file does not exist falls through silently to the
    /// next source.
    /// </summary>
    private static string? ResolveBinaryPath(IConfiguration cfg)
    {
        var configured = cfg["Garbebex:Scraper:BinaryPath"];
        if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
            return configured;

        var envPath = Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_BINARY");
        if (!string.IsNullOrEmpty(envPath) && File.Exists(envPath))
            return envPath;

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The scraper subfolder is checked before bin, so the first existing file wins.
        foreach (var sub in new[] { "scraper", "bin" })
        {
            var candidate = Path.Combine(programFiles, "Garbebex", sub, "garbebex-scraper.exe");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }
}

// Codificación UTF-8 sin BOM.
internal static class CceStdinEncoding
{
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
