using System.Net.Http.Json;
using System.Text.Json;
using Garbebex.Desktop.Models;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Poll de <c>GET /health</c>. Un status HTTP de error sale como <see cref="HttpRequestException"/> y
/// un cuerpo ilegible o sin status como <see cref="InvalidOperationException"/>, las excepciones que
/// <see cref="HealthPoller"/> trata como servidor caído.
/// </summary>
public sealed class ServerHealthClient : IServerHealthClient
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public ServerHealthClient(HttpClient http, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(time);
        _http = http;
        _time = time;
    }

    public async Task<HealthSnapshot> PollAsync(CancellationToken cancellationToken)
    {
        using var resp = await _http.GetAsync("/health", cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        HealthBody? body;
        try
        {
            body = await resp.Content.ReadFromJsonAsync<HealthBody>(GarbebexApiClient.JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Respuesta de /health ilegible.", ex);
        }

        if (string.IsNullOrEmpty(body?.Status))
        {
            throw new InvalidOperationException("Respuesta de /health sin status.");
        }

        return new HealthSnapshot(body.Status, body.Version ?? "", body.MachineId ?? "", _time.GetUtcNow());
    }

    private sealed record HealthBody(string? Status, string? Version, string? MachineId);
}
