/*
 * Streams server-sent events for one company as deserialized SireEvent objects and reconnects
 * whenever a connection fails or ends. SubscribeAsync loops over ReadOnceAsync, which makes one
 * GET request carrying the session JWT, reads "data:" lines and yields each parsed event. Between
 * attempts the outer loop waits an exponential backoff with jitter. Cancelling the token ends both
 * loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garbebex.Desktop.Services;

public sealed class SireEventStreamClient : ISireEventStreamClient
{
    private readonly HttpClient _http;
    private readonly ISessionStore _session;

    /// <summary>
    /// Case-insensitive matching lets JSON property names in any casing bind to SireEvent
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    public SireEventStreamClient(HttpClient http, ISessionStore session)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(session);
        _http = http;
        _session = session;
    }

    public async IAsyncEnumerable<SireEvent> SubscribeAsync(
        Guid empresaId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var backoff = InitialBackoff;

        while (!ct.IsCancellationRequested)
        {
            var connected = false;
            await foreach (var evt in ReadOnceAsync(
                empresaId,
                onConnected: success => connected = success,
                ct: ct).WithCancellation(ct).ConfigureAwait(false))
            {
                // A received event shows the connection worked, so the next reconnect starts again
                // from the one-second delay.
                backoff = InitialBackoff;
                yield return evt;
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Jitter is up to 20 percent either way: at one second it is a whole number from -200
            // to 200 milliseconds, giving a delay of 0.8 to 1.2 seconds.
            var jitter = Random.Shared.Next(-(int)(backoff.TotalMilliseconds * 0.2), (int)(backoff.TotalMilliseconds * 0.2) + 1);
            var delay = backoff + TimeSpan.FromMilliseconds(jitter);

            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the sequence without throwing to the consumer.
                break;
            }

            // Successive waits are 1, 2, 4, 8 and 16 seconds, then 30 seconds until an event
            // resets them.
            backoff = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, backoff.TotalSeconds * 2));
        }
    }

    private async IAsyncEnumerable<SireEvent> ReadOnceAsync(
        Guid empresaId,
        Action<bool> onConnected,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        HttpResponseMessage? response = null;
        Stream? stream = null;
        StreamReader? reader = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"/empresas/{empresaId}/sire/events");
            var jwt = _session.LoadJwt();
            if (!string.IsNullOrEmpty(jwt))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            }
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

            // ResponseHeadersRead returns once headers arrive, so the open-ended body is read as a
            // stream instead of being buffered.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                reader = new StreamReader(stream);
                onConnected(true);
            }
        }
        catch (Exception)
        {
            // Any error here, including cancellation, is swallowed. The caller then gets an empty
            // sequence and decides whether to retry.
            onConnected(false);
        }

        // A null reader means either an exception or a non-success status code.
        if (reader is null)
        {
            response?.Dispose();
            stream?.Dispose();
            yield break;
        }

        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line;
                try
                {
                    // A read failure is handled like the end of the stream and ends this
                    // connection without an error.
                    line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    break;
                }

                if (line is null)
                {
                    break;
                }

                // Only lines starting exactly with "data:" carry events. Blank lines, lines
                // starting with a colon and other fields are skipped.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(':') || !line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                var json = line["data:".Length..].TrimStart();
                SireEvent? evt = null;
                try
                {
                    evt = JsonSerializer.Deserialize<SireEvent>(json, JsonOptions);
                }
                catch (JsonException)
                {
                    // Malformed JSON and a literal null are skipped, so one bad event does not end
                    // the stream.
                    continue;
                }

                if (evt is null) continue;

                yield return evt;
            }
        }
        finally
        {
            reader.Dispose();
            stream?.Dispose();
            response?.Dispose();
        }
    }
}
