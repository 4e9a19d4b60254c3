/*
 * Unit tests of GarbebexApiClient with no server. FakeHandler answers each request from a function
 * and keeps the last request. The tests check how an HTTP status and body become a result's
 * Outcome, ErrorCode and ErrorMessage. They also check which bearer header and path a call sends,
 * and what a thrown HttpRequestException turns into.
 */
using System.Net;
using System.Text;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.Tests;

public class GarbebexApiClientTests
{
    /// <summary>
    /// Last is overwritten on every send, so it holds only the most recent request.
    /// </summary>
    private sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Last { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// jwt defaults to "jwt-1" so that the bearer header can be asserted. Passing null gives a
    /// session with no stored token.
    /// </summary>
    private static GarbebexApiClient Client(FakeHandler handler, string? jwt = "jwt-1")
        => new(new HttpClient(handler) { BaseAddress = new Uri("http://localhost:5000") }, new MemorySession(jwt));

    private static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The rows pin the mapping. One status, 503, maps to different outcomes by error code:
    /// worker_unreachable gives CaptchaRequired, bootstrap_infra gives SunatUnavailable. Only the
    /// "message" field fills ErrorMessage, not last_error or detail. A plain-text or empty body
    /// still gives the status's outcome, with null code and message.
    /// </summary>
    [Theory]
    [InlineData(503, """{"error":"worker_unreachable","last_error":"x"}""", GarbebexApiOutcome.CaptchaRequired, "worker_unreachable", null)]
    [InlineData(503, """{"error":"bootstrap_infra","detail":"x"}""", GarbebexApiOutcome.SunatUnavailable, "bootstrap_infra", null)]
    [InlineData(502, """{"error":"portal_changed"}""", GarbebexApiOutcome.PortalChanged, "portal_changed", null)]
    [InlineData(409, """{"error":"owner_already_exists"}""", GarbebexApiOutcome.Conflict, "owner_already_exists", null)]
    [InlineData(404, """{"error":"ruc_not_found","message":"El RUC no existe."}""", GarbebexApiOutcome.NotFound, "ruc_not_found", "El RUC no existe.")]
    [InlineData(429, """{"error":"rate_limited"}""", GarbebexApiOutcome.RateLimited, "rate_limited", null)]
    [InlineData(401, "no autorizado", GarbebexApiOutcome.Unauthorized, null, null)]
    [InlineData(500, "", GarbebexApiOutcome.ServerError, null, null)]
    public async Task Error_status_and_body_map_to_outcome_code_and_message(int status, string body, GarbebexApiOutcome outcome, string? code, string? message)
    {
        var api = Client(new FakeHandler(_ => Json((HttpStatusCode)status, body)));

        // The fake answers the same whatever is sent, so a request built with null! is enough to
        // reach the status mapping.
        var r = await api.RequestLicenseIssueAsync(new LicenseIssueRequestDto(null!), CancellationToken.None);

        Assert.Equal((outcome, code, message), (r.Outcome, r.ErrorCode, r.ErrorMessage));
    }

    [Fact]
    public async Task Success_sends_the_stored_bearer_and_decodes_the_body()
    {
        var handler = new FakeHandler(_ => Json(HttpStatusCode.OK, """{"ruc":"20123456789","razonSocial":"ACME SAC","fromCache":true}"""));

        var r = await Client(handler).VerifyRucAsync("20123456789", CancellationToken.None);

        Assert.Equal(GarbebexApiOutcome.Ok, r.Outcome);
        Assert.Equal(("ACME SAC", true), (r.Value!.RazonSocial, r.Value.FromCache));
        Assert.Equal("Bearer jwt-1", handler.Last!.Headers.Authorization!.ToString());
        // Shows that VerifyRucAsync places the RUC as the last segment of /sunat/ruc/.
        Assert.Equal("/sunat/ruc/20123456789", handler.Last.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task Unreachable_server_is_a_network_error()
    {
        // The handler throws from SendAsync, as a refused connection would, and the session holds
        // no token.
        var api = Client(new FakeHandler(_ => throw new HttpRequestException("refused")), jwt: null);

        var r = await api.GetHealthAsync(CancellationToken.None);

        // The failure comes back as a result with code network_error instead of escaping as an
        // exception.
        Assert.Equal((GarbebexApiOutcome.NetworkError, "network_error"), (r.Outcome, r.ErrorCode));
    }
}
