/*
 * Starts the scraper as a child process and maps its exit code to a domain exception, or parses
 * its stdout into a ClienteApiBootstrapResult. ScraperBinaryResolver supplies the binary path. The
 * password is written to stdin and stdin is then closed, and both output streams are read while
 * the code waits for the process to exit. A run limited by both the caller's token and a
 * three-minute timeout ends as OperationCanceledException only when the caller cancelled. A
 * timeout or a broken pipe becomes ClienteApiBootstrapInfraException after the process tree is
 * killed.
 */
using System.Diagnostics;
using System.Text.Json;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Cce;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ClienteApi;

/// <summary>
/// Aprovisiona (o reusa) el cliente API SUNAT de la empresa con el subproceso
/// <c>garbebex-scraper bootstrap-cliente-api</c>: RUC y usuario por env, clave SOL por stdin, una
/// línea JSON por stdout (<c>client_id</c>, <c>client_secret</c>, <c>is_new_app</c>, <c>app_name</c>).
/// Exit codes como <see cref="CceLoginExitCode"/>: 2 → <see cref="InvalidClaveSolException"/>;
/// captcha/MFA/actualización de datos (3, 4, 5) → <see cref="PortalChangedException"/>; el resto →
/// <see cref="ClienteApiBootstrapInfraException"/>.
/// </summary>
public sealed class ClienteApiBootstrapperGoSpawn : IClienteApiBootstrapper
{
    /// <summary>
    /// This limit applies to each run and is linked with the caller's token below. Reaching it
    /// counts as an infrastructure failure, not as a cancellation.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    private readonly IConfiguration _cfg;
    private readonly ILogger<ClienteApiBootstrapperGoSpawn> _logger;

    public ClienteApiBootstrapperGoSpawn(IConfiguration cfg, ILogger<ClienteApiBootstrapperGoSpawn> logger)
    {
        _cfg = cfg;
        _logger = logger;
    }

    public async Task<ClienteApiBootstrapResult> ProvisionAsync(
        string ruc, string usuarioSol, string claveSol, CancellationToken cancellationToken)
    {
        var binary = ScraperBinaryResolver.Resolve(_cfg)
            ?? throw new ClienteApiBootstrapInfraException(
                "garbebex-scraper.exe no encontrado. Configurar Garbebex:Scraper:BinaryPath, GARBEBEX_SCRAPER_BINARY o instalar Garbebex via MSI.");

        var psi = new ProcessStartInfo
        {
            FileName = binary,
            Arguments = "bootstrap-cliente-api",
            RedirectStandardInput = true,
            StandardInputEncoding = CceStdinEncoding.Utf8NoBom,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // RUC and user go through environment variables. The SOL password goes only through stdin,
        // so it appears in neither the arguments nor the environment.
        psi.Environment["GARBEBEX_SUNAT_RUC"] = ruc;
        psi.Environment["GARBEBEX_SUNAT_USUARIO"] = usuarioSol;

        using var process = Process.Start(psi)
            ?? throw new ClienteApiBootstrapInfraException("Process.Start devolvió null");
        using var timeoutCts = new CancellationTokenSource(Timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        string stdout, stderr;
        try
        {
            // The password is written without a newline. Closing stdin after the flush marks the
            // end of input for the child.
            await process.StandardInput.WriteAsync(claveSol).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(linkedCts.Token).ConfigureAwait(false);
            process.StandardInput.Close();

            // Both reads start before WaitForExitAsync, so a child that fills a pipe buffer is not
            // left blocked while nothing reads that pipe.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(linkedCts.Token);
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
            stdout = await stdoutTask.ConfigureAwait(false);
            stderr = await stderrTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { /* best-effort */ }
            // If the caller's token is cancelled, this rethrows as cancellation. Otherwise the
            // cause was the timeout or an IOException. For example, after three minutes with a
            // live caller token, the code reaches the infrastructure exception below.
            cancellationToken.ThrowIfCancellationRequested();
            throw new ClienteApiBootstrapInfraException("bootstrap-cliente-api no terminó: " + ex.Message, ex);
        }

        // The raw exit code is cast to the shared enum. Any value without a named case here, such
        // as one outside the enum, falls to default.
        var exitCode = (CceLoginExitCode)process.ExitCode;
        _logger.LogInformation("ClienteApiBootstrapper: subproceso terminó exit={Exit}", exitCode);

        switch (exitCode)
        {
            case CceLoginExitCode.OK:
                break;
            case CceLoginExitCode.InvalidClaveSol:
                throw new InvalidClaveSolException(ruc);
            case CceLoginExitCode.Captcha or CceLoginExitCode.MFA or CceLoginExitCode.DataUpdateRequired:
                throw new PortalChangedException($"el portal pidió {exitCode}: {Truncate(stderr)}");
            default:
                throw new ClienteApiBootstrapInfraException($"bootstrap-cliente-api exit={exitCode}: {Truncate(stderr)}");
        }

        try
        {
            // All of stdout is parsed as a single JSON document, so extra text around the JSON
            // line makes Parse throw JsonException.
            using var doc = JsonDocument.Parse(stdout);
            var root = doc.RootElement;
            // client_id must be a GUID string and client_secret must not be null. A null app_name
            // becomes empty. A missing property, a wrong value kind or a malformed GUID ends in
            // the catch below.
            return new ClienteApiBootstrapResult(
                root.GetProperty("client_id").GetGuid(),
                root.GetProperty("client_secret").GetString() ?? throw new JsonException("client_secret null"),
                root.GetProperty("is_new_app").GetBoolean(),
                root.GetProperty("app_name").GetString() ?? string.Empty);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new ClienteApiBootstrapInfraException("stdout de bootstrap-cliente-api no parsea: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Keeps stderr in exception messages to 1024 characters. For example, a 1500-character stderr
    /// keeps its first 1024 characters followed by the marker.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 1024 ? s : s[..1024] + "...[truncated]";
}
