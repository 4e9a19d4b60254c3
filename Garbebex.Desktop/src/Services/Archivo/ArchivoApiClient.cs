/*
 * Wraps the Garbebex HTTP API for one company's archive: it lists and searches documents, starts a
 * sync over a date range, polls sync jobs, uploads an XML file, and downloads a single XML
 * document or a zip export to disk. Every public method builds an HttpRequestMessage with the
 * company id in the path and passes it to one of two private senders: SendAsync for JSON replies
 * and DownloadBinaryAsync for file bodies. Both senders attach the stored JWT as a Bearer header.
 * They turn transport failures and client timeouts into NetworkError results and map status codes
 * through MapStatusCode, so callers check an outcome instead of catching HTTP exceptions.
 * Cancellation through the caller's token is not converted and propagates as an exception.
 */
using System.IO;
using System.Net.Http.Json;
using Garbebex.Desktop.Models.Archivo;

namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Implementación concreta del cliente HTTP a Garbebex.Api para el visor Archivo.
/// </summary>
public sealed class ArchivoApiClient : IArchivoApiClient
{
    /// <summary>
    /// Every request uses a relative path, so this client's BaseAddress must already point at the
    /// API.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The JWT is read from this store on each request, not cached, so a token saved after
    /// construction is used by the next call.
    /// </summary>
    private readonly ISessionStore _session;

    /// <param name="http">HttpClient pre-configurado con BaseAddress de Garbebex.Api.</param>
    /// <param name="session">Store de JWT para adjuntar Authorization en cada request.</param>
    public ArchivoApiClient(HttpClient http, ISessionStore session)
    {
        ArgumentNullException.ThrowIfNull(http, nameof(http));
        ArgumentNullException.ThrowIfNull(session, nameof(session));
        _http = http;
        _session = session;
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<ArchivoListResponse>> QueryAsync(
        Guid empresaId, ArchivoFilter filter, int page, int pageSize, CancellationToken ct)
    {
        // The filter builds the whole query string, paging included, and it is appended unchanged
        // after "?".
        var query = filter.ToQueryString(page, pageSize);
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo?{query}");
        return await SendAsync<ArchivoListResponse>(req, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<ArchivoSyncResponse>> SyncAsync(
        Guid empresaId, DateOnly periodoInicio, DateOnly periodoFin, CancellationToken ct)
    {
        // Formato de fecha ISO (yyyy-MM-dd) para que el backend deserialice
        // sin ambigüedad cultural.
        var body = new
        {
            periodoInicio = periodoInicio.ToString("yyyy-MM-dd"),
            periodoFin = periodoFin.ToString("yyyy-MM-dd")
        };
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            $"/empresas/{empresaId}/archivo/sync")
        {
            Content = JsonContent.Create(body)
        };
        // The body is created with JsonContent defaults, not JsonOptions, so the anonymous
        // properties periodoInicio and periodoFin are sent under those names.
        return await SendAsync<ArchivoSyncResponse>(req, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<CceJobProgress>> GetJobAsync(
        Guid empresaId, Guid jobId, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo/jobs/{jobId}");
        return await SendAsync<CceJobProgress>(req, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<List<CceJobProgress>>> GetActiveJobsAsync(
        Guid empresaId, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo/jobs");
        // The endpoint returns an envelope, so the reply is first deserialized into the private
        // JobsListResponse record.
        var resp = await SendAsync<JobsListResponse>(req, ct).ConfigureAwait(false);
        // On any non-Ok outcome, the outcome, error code and message are copied into a result of
        // the list type, because the envelope-typed result cannot be returned as it is.
        if (resp.Outcome != GarbebexApiOutcome.Ok || resp.Value is null)
            return new GarbebexApiResult<List<CceJobProgress>>
            {
                Outcome = resp.Outcome,
                ErrorCode = resp.ErrorCode,
                ErrorMessage = resp.ErrorMessage
            };
        // Unwraps the backend envelope, which has the form {"items": [...]}, into the bare list.
        return GarbebexApiResult.Ok(resp.Value.Items);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<long>> ExportZipAsync(
        Guid empresaId, ArchivoFilter filter, string targetPath, CancellationToken ct)
    {
        // The export query always uses page 1 with a page size of 1000, and the caller's filter
        // supplies the other parameters.
        var query = filter.ToQueryString(page: 1, pageSize: 1000);
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo/export?{query}");
        return await DownloadBinaryAsync(req, targetPath, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<long>> DownloadXmlAsync(
        Guid empresaId, Guid xmlDocumentId, string targetPath, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo/{xmlDocumentId}/download");
        return await DownloadBinaryAsync(req, targetPath, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<ArchivoUploadResponse>> UploadXmlAsync(
        Guid empresaId, string sourcePath, CancellationToken ct)
    {
        // If the file is missing, File.OpenRead throws here, before any request is made, and that
        // exception is not turned into a result. The three using declarations are disposed in
        // reverse order only after the send completes, so the stream stays open while the
        // multipart body is sent.
        await using var fs = File.OpenRead(sourcePath);
        // Only the file name, without its directory, is sent as the filename of the "file" part.
        using var form = new MultipartFormDataContent { { new StreamContent(fs), "file", Path.GetFileName(sourcePath) } };
        using var req = new HttpRequestMessage(HttpMethod.Post, $"/empresas/{empresaId}/archivo/upload") { Content = form };
        return await SendAsync<ArchivoUploadResponse>(req, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<GarbebexApiResult<ArchivoListResponse>> SearchAsync(
        Guid empresaId,
        string q,
        ArchivoFilter filter,
        bool withSnippet,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        // Construimos el query string con q + filtros + paginación + flag
        // de snippet. NO reusamos ArchivoFilter.ToQueryString: aquí
        // mandamos solo tipos y fechas para no interferir con la query.
        var qs = new List<string> { $"q={Uri.EscapeDataString(q)}", $"page={page}", $"pageSize={pageSize}" };
        // Each optional parameter is added only when it is set. For example, q "a b" with page 2,
        // pageSize 50, no snippet and an empty filter joins to "q=a%20b&page=2&pageSize=50".
        if (withSnippet) qs.Add("withSnippet=true");
        if (filter.FechaDesde is not null)
            qs.Add($"fechaDesde={filter.FechaDesde.Value:yyyy-MM-dd}");
        if (filter.FechaHasta is not null)
            qs.Add($"fechaHasta={filter.FechaHasta.Value:yyyy-MM-dd}");
        // Each type becomes its own repeated tipo parameter, and a null or empty list adds none.
        if (filter.Tipos is { Count: > 0 })
        {
            foreach (var t in filter.Tipos)
                qs.Add($"tipo={Uri.EscapeDataString(t)}");
        }

        var query = string.Join("&", qs);

        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/empresas/{empresaId}/archivo/search?{query}");
        return await SendAsync<ArchivoListResponse>(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Helper para GETs que devuelven un stream binario (zip, xml). Hace un
    /// streaming directo al archivo destino para no cargar en memoria.
    /// </summary>
    private async Task<GarbebexApiResult<long>> DownloadBinaryAsync(
        HttpRequestMessage req, string targetPath, CancellationToken ct)
    {
        // This uses the same header logic as SendAsync: a null or empty JWT sends the request
        // without an Authorization header.
        var jwt = _session.LoadJwt();
        if (!string.IsNullOrEmpty(jwt))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is not
            // buffered in memory and is copied straight to the file below.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return GarbebexApiResult.Error<long>(GarbebexApiOutcome.NetworkError, "network_error", ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a TaskCanceledException. The filter catches it
            // only when the caller's token is not cancelled, so a user cancellation still
            // propagates.
            return GarbebexApiResult.Error<long>(GarbebexApiOutcome.NetworkError, "timeout", ex.Message);
        }

        using (resp)
        {
            // Any 2xx status passes this check, not only the four codes that MapStatusCode treats
            // as Ok. The error text prefers the response body, then the reason phrase, then
            // "Unknown".
            if (!resp.IsSuccessStatusCode)
            {
                var outcome = MapStatusCode(resp.StatusCode);
                var msg = await SafeReadStringAsync(resp, ct).ConfigureAwait(false);
                return GarbebexApiResult.Error<long>(outcome, "download_failed", msg ?? resp.ReasonPhrase ?? "Unknown");
            }

            // File.Create overwrites any existing file at targetPath. The returned Length is the
            // number of bytes written, so a 2048-byte body yields Ok(2048).
            await using var fs = File.Create(targetPath);
            await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
            return GarbebexApiResult.Ok(fs.Length);
        }
    }

    // ──────────────────── helpers ────────────────────

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Ejecuta una request y deserializa la respuesta a <typeparamref name="T"/>
    /// usando snake_case (convención del backend). Mapea HttpStatusCode a
    /// <see cref="GarbebexApiOutcome"/>.
    /// </summary>
    private async Task<GarbebexApiResult<T>> SendAsync<T>(
        HttpRequestMessage req, CancellationToken ct)
    {
        var jwt = _session.LoadJwt();
        if (!string.IsNullOrEmpty(jwt))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);

        HttpResponseMessage resp;
        try
        {
            // Without a completion option, the whole body is buffered before this returns, and the
            // JSON read below works from that buffer.
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "network_error", ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "timeout", ex.Message);
        }

        using (resp)
        {
            // Only OK, Created, Accepted and NoContent go on to deserialization. Every other
            // status becomes an error whose message starts with the numeric code, for example "404
            // " followed by the body.
            var outcome = MapStatusCode(resp.StatusCode);
            if (outcome != GarbebexApiOutcome.Ok)
            {
                var body = await SafeReadStringAsync(resp, ct).ConfigureAwait(false);
                return GarbebexApiResult.Error<T>(outcome, "http_error", $"{(int)resp.StatusCode} {body ?? resp.ReasonPhrase ?? "Unknown"}");
            }
            try
            {
                // A JSON null body deserializes to null and is reported as empty_response.
                // Malformed JSON or a type mismatch is caught below as parse_error, and both use
                // the NetworkError outcome.
                var value = await resp.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
                return value is null
                    ? GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "empty_response", "")
                    : GarbebexApiResult.Ok(value);
            }
            catch (Exception ex)
            {
                return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "parse_error", ex.Message);
            }
        }
    }

    /// <summary>
    /// Codes without their own arm, such as redirects or 429, fall to ServerError, the same outcome
    /// as any code of 500 or above.
    /// </summary>
    private static GarbebexApiOutcome MapStatusCode(System.Net.HttpStatusCode code)
    {
        return code switch
        {
            System.Net.HttpStatusCode.OK or
            System.Net.HttpStatusCode.Created or
            System.Net.HttpStatusCode.Accepted or
            System.Net.HttpStatusCode.NoContent
                => GarbebexApiOutcome.Ok,
            System.Net.HttpStatusCode.Unauthorized => GarbebexApiOutcome.Unauthorized,
            System.Net.HttpStatusCode.Forbidden => GarbebexApiOutcome.Forbidden,
            System.Net.HttpStatusCode.NotFound => GarbebexApiOutcome.NotFound,
            System.Net.HttpStatusCode.Conflict => GarbebexApiOutcome.Conflict,
            System.Net.HttpStatusCode.BadRequest => GarbebexApiOutcome.BadRequest,
            _ when (int)code >= 500 => GarbebexApiOutcome.ServerError,
            _ => GarbebexApiOutcome.ServerError
        };
    }

    /// <summary>
    /// The body is read here only to build error messages. Any exception yields null, and the
    /// caller then falls back to the reason phrase.
    /// </summary>
    private static async Task<string?> SafeReadStringAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    /// <summary>
    /// The record exists only to match that envelope. The snake_case policy maps "items" to Items.
    /// </summary>
    private sealed record JobsListResponse(List<CceJobProgress> Items);
}
