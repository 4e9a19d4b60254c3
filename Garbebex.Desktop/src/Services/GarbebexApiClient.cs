/*
 * Wraps Garbebex.Server endpoints as one-line methods that build a route and forward it to Send,
 * which calls the static SendAsync shared with the other API clients. SendAsync reads the stored
 * JWT on every call, so a session saved later applies to the next request without rebuilding the
 * client. It turns transport failures, timeouts, non-2xx statuses and unreadable bodies into a
 * GarbebexApiResult instead of throwing, using ReadError and MapOutcome for error responses.
 * Cancellation requested by the caller still throws. ListSireAsync is the one method with its own
 * logic: it requests pages until it has gathered the total the server reports.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Garbebex.Desktop.Models.Api;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Cliente HTTP de Garbebex.Server. Cada llamada adjunta el JWT del <see cref="ISessionStore"/> y
/// devuelve el status y el cuerpo <c>{error, message}</c> como <see cref="GarbebexApiOutcome"/>.
/// Todo usa ConfigureAwait(false): <c>App</c> bloquea el hilo de UI sobre el resolver del wizard.
/// </summary>
public sealed class GarbebexApiClient : IGarbebexApiClient
{
    /// <summary>
    /// Items requested per SIRE page. With 1,200 records the loop sends three requests, receiving
    /// 500, 500 and then 200 items, and stops when the count reaches 1,200.
    /// </summary>
    private const int SirePageSize = 500;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. ServerHealthClient also reuses
    /// this instance, so any change here affects it too.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ISessionStore _session;

    public GarbebexApiClient(HttpClient http, ISessionStore session)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(session);
        _http = http;
        _session = session;
    }

    /// <summary>
    /// The RUC is escaped because it becomes a path segment. Guid ids elsewhere need no escaping.
    /// </summary>
    public Task<GarbebexApiResult<SunatRucResponseDto>> VerifyRucAsync(string ruc, CancellationToken ct)
        => Send<SunatRucResponseDto>(HttpMethod.Get, $"/sunat/ruc/{Uri.EscapeDataString(ruc)}", null, ct);

    public Task<GarbebexApiResult<EmpresaCreateResponseDto>> CreateEmpresaAsync(EmpresaCreateRequestDto body, CancellationToken ct)
        => Send<EmpresaCreateResponseDto>(HttpMethod.Post, "/empresas", body, ct);

    public Task<GarbebexApiResult<Unit>> StoreSolAsync(Guid empresaId, StoreSolCredentialRequestDto body, CancellationToken ct)
        => Send<Unit>(HttpMethod.Post, $"/empresas/{empresaId}/sol", body, ct);

    public Task<GarbebexApiResult<BootstrapClienteApiResponseDto>> BootstrapClienteApiAsync(Guid empresaId, CancellationToken ct)
        => Send<BootstrapClienteApiResponseDto>(HttpMethod.Post, $"/empresas/{empresaId}/bootstrap-cliente-api", null, ct);

    public Task<GarbebexApiResult<SignupOwnerResponseDto>> SignupOwnerAsync(SignupOwnerRequestDto body, CancellationToken ct)
        => Send<SignupOwnerResponseDto>(HttpMethod.Post, "/auth/signup-owner", body, ct);

    public Task<GarbebexApiResult<LoginResponseDto>> LoginAsync(LoginRequestDto body, CancellationToken ct)
        => Send<LoginResponseDto>(HttpMethod.Post, "/auth/login", body, ct);

    public Task<GarbebexApiResult<VaultInitResponseDto>> VaultInitAsync(VaultInitRequestDto body, CancellationToken ct)
        => Send<VaultInitResponseDto>(HttpMethod.Post, "/vault/init", body, ct);

    public Task<GarbebexApiResult<Unit>> VaultUnlockPassphraseAsync(VaultUnlockPassphraseRequestDto body, CancellationToken ct)
        => Send<Unit>(HttpMethod.Post, "/vault/unlock/passphrase", body, ct);

    public Task<GarbebexApiResult<HealthSnapshotDto>> GetHealthAsync(CancellationToken ct)
        => Send<HealthSnapshotDto>(HttpMethod.Get, "/health", null, ct);

    public Task<GarbebexApiResult<LicensingStatusDto>> GetLicensingStatusAsync(CancellationToken ct)
        => Send<LicensingStatusDto>(HttpMethod.Get, "/licensing/status", null, ct);

    public Task<GarbebexApiResult<LicensingStatusDto>> RequestLicenseIssueAsync(LicenseIssueRequestDto body, CancellationToken ct)
        => Send<LicensingStatusDto>(HttpMethod.Post, "/licensing/_request-issue", body, ct);

    public Task<GarbebexApiResult<EmpresaCreateResponseDto[]>> ListEmpresasAsync(CancellationToken ct)
        => Send<EmpresaCreateResponseDto[]>(HttpMethod.Get, "/empresas", null, ct);

    /// <summary>
    /// Convenience overload that lists without progress reporting.
    /// </summary>
    public Task<GarbebexApiResult<SireListItemDto[]>> ListSireAsync(Guid empresaId, string periodo, string libro, CancellationToken ct)
        => ListSireAsync(empresaId, periodo, libro, null, ct);

    /// <summary>
    /// Recorre las páginas de <c>GET /empresas/{id}/rce|rvie/{periodo}</c> hasta juntar el total;
    /// <paramref name="progress"/> recibe (cargados, total) tras cada página.
    /// </summary>
    public async Task<GarbebexApiResult<SireListItemDto[]>> ListSireAsync(
        Guid empresaId, string periodo, string libro, IProgress<(int, int)>? progress, CancellationToken ct)
    {
        var all = new List<SireListItemDto>();
        for (var page = 1; ; page++)
        {
            // The libro is lower-cased to form the route segment (RCE becomes rce), and pages are
            // numbered from 1.
            var r = await Send<SireListResponseDto>(HttpMethod.Get,
                $"/empresas/{empresaId}/{libro.ToLowerInvariant()}/{periodo}?page={page}&pageSize={SirePageSize}", null, ct)
                .ConfigureAwait(false);
            // A failed page aborts the whole listing: items already gathered are discarded and
            // that page's error is returned.
            if (r.Outcome != GarbebexApiOutcome.Ok)
                return GarbebexApiResult.Error<SireListItemDto[]>(r.Outcome, r.ErrorCode, r.ErrorMessage);

            // Value is non-null here because SendAsync returns Ok only with a deserialized value.
            // A missing Items array counts as an empty page.
            var items = r.Value!.Items ?? [];
            all.AddRange(items);
            // When the server sends no Total, the count gathered so far becomes the total, so the
            // loop stops after this page.
            var total = r.Value.Total ?? all.Count;
            progress?.Report((all.Count, total));
            // An empty page also ends the loop, so a Total larger than the real item count cannot
            // keep it paging forever.
            if (items.Length == 0 || all.Count >= total)
                return GarbebexApiResult.Ok(all.ToArray());
        }
    }

    public Task<GarbebexApiResult<SireImportResponseDto>> ImportarSireAsync(Guid empresaId, SireImportRequestDto body, CancellationToken ct)
        => Send<SireImportResponseDto>(HttpMethod.Post, $"/empresas/{empresaId}/sire/import", body, ct);

    public Task<GarbebexApiResult<Unit>> RefreshSireAsync(Guid empresaId, CancellationToken ct)
        => Send<Unit>(HttpMethod.Post, $"/empresas/{empresaId}/sire/refresh", null, ct);

    public Task<GarbebexApiResult<SireJobStatusDto>> GetSireJobAsync(Guid empresaId, Guid jobId, CancellationToken ct)
        => Send<SireJobStatusDto>(HttpMethod.Get, $"/empresas/{empresaId}/sire/jobs/{jobId}", null, ct);

    public Task<GarbebexApiResult<MobileBindQrDto>> GetMobileBindQrAsync(CancellationToken ct)
        => Send<MobileBindQrDto>(HttpMethod.Post, "/auth/mobile-bind/qr", null, ct);

    public Task<GarbebexApiResult<EmpresaCreateResponseDto>> SetEmpresaRegimenAsync(Guid empresaId, string regimenTributario, CancellationToken ct)
        => Send<EmpresaCreateResponseDto>(HttpMethod.Put, $"/empresas/{empresaId}/regimen", new EmpresaRegimenRequestDto(regimenTributario), ct);

    public Task<GarbebexApiResult<EmpresaCreateResponseDto>> SetEmpresaClasificacionAsync(Guid empresaId, string rubro, string region, CancellationToken ct)
        => Send<EmpresaCreateResponseDto>(HttpMethod.Put, $"/empresas/{empresaId}/clasificacion", new EmpresaClasificacionRequestDto(rubro, region), ct);

    public Task<GarbebexApiResult<Unit>> PatchSireRecordAsync(Guid empresaId, Guid recordId, string field, string value, CancellationToken ct)
        => Send<Unit>(HttpMethod.Patch, $"/empresas/{empresaId}/sire/records/{recordId}", new SireRecordPatchDto(field, value), ct);

    /// <summary>
    /// Instance shortcut that binds this client's HttpClient and session store.
    /// </summary>
    private Task<GarbebexApiResult<T>> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        => SendAsync<T>(_http, _session, method, path, body, ct);

    /// <summary>
    /// Envío compartido con los demás clientes de la API. Un fallo de red o el timeout del
    /// HttpClient dan NetworkError; la cancelación del llamador se propaga.
    /// </summary>
    internal static async Task<GarbebexApiResult<T>> SendAsync<T>(
        HttpClient http, ISessionStore session, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The path is relative, so it resolves against the HttpClient's BaseAddress. Disposing the
        // request also disposes its content.
        using var req = new HttpRequestMessage(method, path);
        // Serializing with the runtime type rather than object keeps every property of the body,
        // including anonymous objects such as the force flag sent by PreliquidacionApiClient.
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        var jwt = session.LoadJwt();
        // With no stored session the request goes out without an Authorization header, which is
        // how signup and login can be called before any JWT exists.
        if (!string.IsNullOrEmpty(jwt)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException covers failures such as unresolved hosts and refused
            // connections. Its message is kept in the result.
            return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "network_error", ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. The filter separates it
            // from cancellation requested through ct, which is rethrown unchanged.
            return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "timeout", ex.Message);
        }

        using (resp)
        {
            // The body is read as text before the status check so that the error path and the
            // success path can both use it.
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The code and message come from the JSON body when present, and MapOutcome lets
                // that code take precedence over the HTTP status.
                var (code, message) = ReadError(text);
                return GarbebexApiResult.Error<T>(MapOutcome(resp.StatusCode, code), code, message);
            }
            // Las operaciones sin valor de vuelta ignoran el cuerpo del 2xx.
            if (typeof(T) == typeof(Unit)) return GarbebexApiResult.Ok((T)(object)Unit.Value);
            try
            {
                var value = JsonSerializer.Deserialize<T>(text, JsonOptions);
                // A 2xx whose body is the JSON literal null deserializes to null and is reported
                // as empty_response under NetworkError.
                return value is null
                    ? GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "empty_response")
                    : GarbebexApiResult.Ok(value);
            }
            catch (JsonException ex)
            {
                // A body that is empty or does not fit T becomes parse_error, also reported under
                // NetworkError.
                return GarbebexApiResult.Error<T>(GarbebexApiOutcome.NetworkError, "parse_error", ex.Message);
            }
        }
    }

    /// <summary>
    /// El código de error del servidor manda sobre el status: los 503 de captcha y de licencia
    /// (<c>worker_unreachable</c>) son CaptchaRequired, los de SUNAT caída SunatUnavailable.
    /// </summary>
    internal static GarbebexApiOutcome MapOutcome(HttpStatusCode status, string? code) => code switch
    {
        "captcha_required" or "worker_unreachable" => GarbebexApiOutcome.CaptchaRequired,
        "portal_changed" => GarbebexApiOutcome.PortalChanged,
        "sunat_unavailable" or "sunat_no_disponible" or "bootstrap_infra" => GarbebexApiOutcome.SunatUnavailable,
        _ => (int)status switch
        {
            400 or 422 => GarbebexApiOutcome.BadRequest,
            401 => GarbebexApiOutcome.Unauthorized,
            403 => GarbebexApiOutcome.Forbidden,
            404 => GarbebexApiOutcome.NotFound,
            409 => GarbebexApiOutcome.Conflict,
            429 => GarbebexApiOutcome.RateLimited,
            _ => GarbebexApiOutcome.ServerError,
        },
    };

    /// <summary>Lee <c>error</c> y <c>message</c> de un cuerpo JSON; cualquier otro cuerpo da (null, null).</summary>
    private static (string? Code, string? Message) ReadError(string text)
    {
        // A parse failure and non-object JSON both yield (null, null), so MapOutcome falls back to
        // the status. An HTML 502 page, for instance, maps to ServerError.
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Arrays, strings and other non-object roots carry no error fields.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            return (Str(doc.RootElement, "error"), Str(doc.RootElement, "message"));
        }
        catch (JsonException)
        {
            // An empty error body also lands here, because parsing an empty string throws.
            return (null, null);
        }

        // A property that exists but is not a string, such as a number or an object, is read as
        // null rather than converted.
        static string? Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
