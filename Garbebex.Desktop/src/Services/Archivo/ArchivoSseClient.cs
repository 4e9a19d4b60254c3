/*
 * Opens a server-sent-events stream for an Archivo endpoint and yields its events as
 * ArchivoSseMessage values. Both Subscribe methods only build a relative URL for StreamAsync.
 * StreamAsync loops: it sends a GET with the session JWT, reads lines until the stream ends or
 * fails, then connects again. A 401 or 403 response, or cancellation, ends the enumeration.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Apertura y parseo de streams SSE del modulo Archivo. Reconecta con backoff exponencial
/// (1s, 2s, 4s... max 30s) con jitter de ±200ms, respeta cancelacion via CancellationToken.
/// Se detiene ante 401/403. Parser SSE: lineas event: y data:; eventos separados por
/// linea vacia; los eventos ping se ignoran.
/// </summary>
public sealed class ArchivoSseClient : IArchivoSseClient
{
    private readonly HttpClient _http;
    private readonly ISessionStore _session;

    public ArchivoSseClient(HttpClient http, ISessionStore session)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(session);
        _http = http;
        _session = session;
    }

    /// <summary>
    /// A null or empty typeFilter leaves the query out; otherwise it is percent-escaped, so "a b"
    /// becomes "?type=a%20b".
    /// </summary>
    public IAsyncEnumerable<ArchivoSseMessage> SubscribeXmlEventsAsync(Guid empresaId, string typeFilter, CancellationToken ct)
    {
        var url = $"/empresas/{empresaId}/archivo/events";
        if (!string.IsNullOrEmpty(typeFilter))
        {
            url = url + "?type=" + Uri.EscapeDataString(typeFilter);
        }
        return StreamAsync(url, ct);
    }

    public IAsyncEnumerable<ArchivoSseMessage> SubscribeJobEventsAsync(Guid empresaId, Guid jobId, CancellationToken ct)
    {
        return StreamAsync($"/empresas/{empresaId}/archivo/jobs/{jobId}/events", ct);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Backoff doubles after each failed attempt and is capped: 1s, 2s, 4s, 8s, 16s, then 30s on
    /// every later failure.
    /// </summary>
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private async IAsyncEnumerable<ArchivoSseMessage> StreamAsync(string url, [EnumeratorCancellation] CancellationToken ct)
    {
        var stopped = false;
        var backoff = InitialBackoff;
        var rand = new Random();
        while (!ct.IsCancellationRequested)
        {
            HttpResponseMessage? resp = null;
            Stream? stream = null;
            StreamReader? reader = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The token is read on every attempt, so a reconnect uses whatever JWT the session
                // holds at that moment; with none, the request goes out without an Authorization
                // header.
                var jwt = _session.LoadJwt();
                if (!string.IsNullOrEmpty(jwt))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                }
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                // ResponseHeadersRead makes the call return once headers arrive, so the open-ended
                // event body is read as it streams instead of being buffered.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // This break also leaves the outer loop, so the enumeration completes with no
                    // retry.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        stopped = true;
                        break;
                    }
                    // Any other status is thrown here only to reach the catch below and be retried
                    // after the backoff delay.
                    throw new HttpRequestException($"SSE {url} status {(int)resp.StatusCode}");
                }
                stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                reader = new StreamReader(stream);
                // A successful connection resets the backoff, so a later failure starts again from
                // one second.
                backoff = InitialBackoff;
            }
            catch (Exception)
            {
                stream?.Dispose();
                reader?.Dispose();
                resp?.Dispose();
                // Random.Next excludes the upper bound, so the jitter lies between -200 and +199
                // ms.
                var jitter = TimeSpan.FromMilliseconds(rand.Next(-200, 200));
                try
                {
                    // Cancellation during this wait ends the enumeration; cancellation during
                    // SendAsync also lands here, since the delay then throws at once.
                    await Task.Delay(backoff + jitter, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    stopped = true;
                    break;
                }
                backoff = TimeSpan.FromMilliseconds(Math.Min(backoff.TotalMilliseconds * 2, MaxBackoff.TotalMilliseconds));
                continue;
            }

            var stream2 = stream;
            var reader2 = reader;
            using (stream2!)
            using (reader2!)
            using (resp!)
            {
                string? eventText = null;
                string? dataBuf = null;
                while (!ct.IsCancellationRequested)
                {
                    string? line;
                    try
                    {
                        line = await reader2!.ReadLineAsync(ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        stopped = true;
                        break;
                    }
                    catch
                    {
                        // A read error other than cancellation just ends this connection; stopped
                        // stays false, so the outer loop reconnects.
                        break;
                    }

                    // null means the server closed the stream; the outer loop then reconnects
                    // immediately, with no backoff delay.
                    if (line is null)
                    {
                        break;
                    }

                    // Only the exact "event: " and "data: " prefixes, each with one space, are
                    // recognised; all other lines are ignored. Each data: line replaces the
                    // previous one, so only an event's last data line is kept.
                    if (line.StartsWith("event: ", StringComparison.Ordinal))
                    {
                        eventText = line[7..];
                    }
                    else if (line.StartsWith("data: ", StringComparison.Ordinal))
                    {
                        dataBuf = line[6..];
                    }
                    else if (string.IsNullOrEmpty(line))
                    {
                        // Fin del evento SSE.
                        if (dataBuf is null)
                        {
                            // A blank line with no data emits nothing and keeps eventText, so that
                            // name still applies to the next event.
                            continue;
                        }
                        if (eventText == "ping")
                        {
                            // Keepalive: se ignora, no se emite.
                            eventText = null;
                            dataBuf = null;
                            continue;
                        }

                        ArchivoSseMessage? msg = null;
                        try
                        {
                            var parsed = JsonSerializer.Deserialize<ArchivoSseMessage>(dataBuf, JsonOptions);
                            if (parsed is not null)
                            {
                                msg = parsed with { RawJson = dataBuf };
                            }
                        }
                        catch
                        {
                            // ignorar evento malformado
                        }

                        // Malformed JSON or a literal null payload is dropped, and the buffers are
                        // cleared before the next event.
                        if (msg is null)
                        {
                            eventText = null;
                            dataBuf = null;
                            continue;
                        }
                        yield return msg;
                        eventText = null;
                        dataBuf = null;
                    }
                }
            }

            // stopped reaches this point set only by a cancelled read; other exits from the read
            // loop fall through and reconnect.
            if (stopped)
            {
                break;
            }
        }
    }
}
