namespace Garbebex.Server.Relay;

/// <summary>Request recibido por el túnel (ver el formato en <see cref="RelayConnectionHostedService"/>).</summary>
public sealed record RelayRequest(string Id, string Method, string Path, Dictionary<string, string>? Headers, string? Body);

/// <summary>Respuesta devuelta por el túnel; <c>Body</c> en base64.</summary>
public sealed record RelayResponse(string Id, int Status, Dictionary<string, string> Headers, string? Body);

/// <summary>
/// Cliente HTTP tipado (BaseAddress = <see cref="RelayOptions.LocalTargetUrl"/>) que reproduce
/// contra este servidor los requests llegados por el relay.
/// </summary>
public sealed class RelayRequestForwarder
{
    private static readonly HashSet<string> HopByHop = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Content-Length", "Transfer-Encoding", "Upgrade", "Keep-Alive",
    };

    private readonly HttpClient _http;

    public RelayRequestForwarder(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    public async Task<RelayResponse> ForwardAsync(RelayRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Path.TrimStart('/'));
        if (request.Body is not null)
            message.Content = new ByteArrayContent(Convert.FromBase64String(request.Body));
        foreach (var (name, value) in request.Headers ?? [])
        {
            if (HopByHop.Contains(name)) continue;
            if (!message.Headers.TryAddWithoutValidation(name, value))
                message.Content?.Headers.TryAddWithoutValidation(name, value);
        }

        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in response.Headers.Concat(response.Content.Headers))
            if (!HopByHop.Contains(h.Key)) headers[h.Key] = string.Join(", ", h.Value);
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return new RelayResponse(request.Id, (int)response.StatusCode, headers, body.Length == 0 ? null : Convert.ToBase64String(body));
    }
}
