/*
 * Exposes three preliquidation calls for a company and period. All of them go through
 * GarbebexApiClient.SendAsync, so they share its JWT handling, JSON options and error mapping into
 * GarbebexApiResult. Only the HTTP method, route and body differ between them.
 */
using Garbebex.Desktop.Models.Preliquidacion;

namespace Garbebex.Desktop.Services.Preliquidacion;

/// <summary>
/// Cliente HTTP de <c>/empresas/{id}/preliquidacion/{periodo}</c>; el período va como "yyyy-MM".
/// </summary>
public sealed class PreliquidacionApiClient : IPreliquidacionApiClient
{
    private readonly HttpClient _http;
    private readonly ISessionStore _session;

    public PreliquidacionApiClient(HttpClient http, ISessionStore session)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(session);
        _http = http;
        _session = session;
    }

    /// <summary>
    /// The POST body is an anonymous object serialized as {"force": value}. Its meaning is decided
    /// by the server.
    /// </summary>
    public Task<GarbebexApiResult<PreliquidacionDto>> CalcularAsync(Guid empresaId, string periodo, bool force, CancellationToken ct)
        => GarbebexApiClient.SendAsync<PreliquidacionDto>(_http, _session, HttpMethod.Post, Path(empresaId, periodo), new { force }, ct);

    public Task<GarbebexApiResult<PreliquidacionDto>> ObtenerAsync(Guid empresaId, string periodo, CancellationToken ct)
        => GarbebexApiClient.SendAsync<PreliquidacionDto>(_http, _session, HttpMethod.Get, Path(empresaId, periodo), null, ct);

    /// <summary>
    /// Events use the same route with /events appended, so Path stays the single place the base
    /// route is built.
    /// </summary>
    public Task<GarbebexApiResult<PreliquidacionEventsResponse>> ObtenerEventosAsync(Guid empresaId, string periodo, CancellationToken ct)
        => GarbebexApiClient.SendAsync<PreliquidacionEventsResponse>(_http, _session, HttpMethod.Get, Path(empresaId, periodo) + "/events", null, ct);

    /// <summary>
    /// The period is escaped because it becomes a path segment. A yyyy-MM value contains only
    /// digits and a hyphen, so it passes through unchanged.
    /// </summary>
    private static string Path(Guid empresaId, string periodo) => $"/empresas/{empresaId}/preliquidacion/{Uri.EscapeDataString(periodo)}";
}
