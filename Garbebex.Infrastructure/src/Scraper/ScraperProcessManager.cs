using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Cce;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Scraper;

/// <summary>
/// Salud y reinicio del servicio scraper. La salud es <c>GET health</c> contra
/// <c>GARBEBEX_SCRAPER_HEALTH_URL</c> (BaseAddress del HttpClient tipado); el reinicio mata los
/// procesos del binario del scraper (resuelto como <see cref="ScraperBinaryResolver"/>), lanza
/// <c>garbebex-scraper serve</c> y espera a que la salud responda.
/// </summary>
public sealed class ScraperProcessManager : IScraperProcessManager
{
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(500);

    private readonly HttpClient _http;
    private readonly IConfiguration _cfg;
    private readonly ILogger<ScraperProcessManager> _logger;

    public ScraperProcessManager(HttpClient http, IConfiguration cfg, ILogger<ScraperProcessManager> logger)
    {
        _http = http;
        _cfg = cfg;
        _logger = logger;
    }

    public async Task<ScraperHealth> GetHealthAsync(CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync("health", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Down($"health HTTP {(int)response.StatusCode}");

            var body = await response.Content.ReadFromJsonAsync<HealthBody>(ct).ConfigureAwait(false);
            // A 2xx with a null body still counts as running, with no details and zero pending
            // jobs.
            return new ScraperHealth(true, body?.Version, body?.Build, body?.RunningSince,
                body?.PendingJobsCount ?? 0, body?.LastJobProcessedAt, body?.LastError);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
                                   && !ct.IsCancellationRequested)
        {
            // Cancellation by the caller is not caught and propagates. Any other
            // TaskCanceledException here is an HttpClient timeout and is reported as down.
            return Down(ex.Message);
        }
    }

    public async Task<bool> RestartAsync(CancellationToken ct)
    {
        var binary = ScraperBinaryResolver.Resolve(_cfg);
        if (binary is null)
        {
            _logger.LogWarning("scraper_restart_failed — binario garbebex-scraper no encontrado.");
            return false;
        }

        var fullPath = Path.GetFullPath(binary);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // MainModule throws for other users' processes or ones that already exited,
                    // and the catch below skips them. Paths are compared as full, case-insensitive
                    // paths.
                    if (string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Waiting for the exit releases the old instance before the new one is
                        // launched.
                        process.Kill(entireProcessTree: true);
                        await process.WaitForExitAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Proceso ajeno sin acceso o ya terminado.
                }
            }
        }

        try
        {
            // Disposing only releases the Process handle; the launched scraper keeps running.
            using var started = Process.Start(new ProcessStartInfo(fullPath, "serve")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (started is null) return false;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "scraper_restart_failed — no se pudo lanzar {Binary}", fullPath);
            return false;
        }

        // With a 30 s deadline and 500 ms pauses, this makes up to about 60 checks. Each check can
        // also wait for its own HTTP timeout, so the total can exceed 30 s.
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // GetHealthAsync returns down instead of throwing while the scraper is still booting,
            // so polling continues.
            if ((await GetHealthAsync(ct).ConfigureAwait(false)).ServiceRunning) return true;
            await Task.Delay(ReadyPoll, ct).ConfigureAwait(false);
        }

        _logger.LogWarning("scraper_restart_failed — la salud no respondió en {Timeout}.", ReadyTimeout);
        return false;
    }

    private static ScraperHealth Down(string error) => new(false, null, null, null, 0, null, error);

    private sealed record HealthBody(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("build")] string? Build,
        [property: JsonPropertyName("running_since")] DateTimeOffset? RunningSince,
        [property: JsonPropertyName("pending_jobs_count")] int PendingJobsCount,
        [property: JsonPropertyName("last_job_processed_at")] DateTimeOffset? LastJobProcessedAt,
        [property: JsonPropertyName("last_error")] string? LastError);
}
