/*
 * Tests the request pipeline's middleware, two of them as units and two through the running
 * server. The login throttle and the company-scope middleware are built by hand with a stub next
 * delegate, so their effects can be read off a DefaultHttpContext. The exception handler and
 * correlation-id middleware are driven with real requests, and the recorded error is read back
 * from the database over the migrator connection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Server.Middleware;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Garbebex.Server.Tests;

[Collection(ServerCollection.Name)]
public class MiddlewareTests(ServerFixture server)
{
    // Unit-level: a real 429 on the shared server would lock the fixture's own login for a minute.
    [Fact]
    public async Task Login_throttle_answers_429_past_the_limit_per_address()
    {
        // Counts how many requests the throttle let through to the next delegate.
        var passed = 0;
        // MaxAttempts = 2 makes the third login from one address the first one refused.
        var mw = new LoginRateLimitMiddleware(_ => { passed++; return Task.CompletedTask; },
            Options.Create(new LoginRateLimitOptions { MaxAttempts = 2 }), TimeProvider.System,
            NullLogger<LoginRateLimitMiddleware>.Instance);
        HttpContext Login(string ip)
        {
            var ctx = new DefaultHttpContext();
            ctx.Request.Method = "POST";
            ctx.Request.Path = "/auth/login";
            ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            return ctx;
        }

        await mw.InvokeAsync(Login("10.0.0.1"));
        await mw.InvokeAsync(Login("10.0.0.1"));
        var third = Login("10.0.0.1");
        await mw.InvokeAsync(third);
        await mw.InvokeAsync(Login("10.0.0.2"));

        // The third request gets 429 with Retry-After in whole seconds between 1 and 60, and
        // passed is 3: two from the first address plus the one from the second.
        Assert.Equal(429, third.Response.StatusCode);
        Assert.InRange(int.Parse(third.Response.Headers.RetryAfter!), 1, 60);
        Assert.Equal(3, passed);
    }

    [Fact]
    public async Task Unhandled_exception_is_recorded_and_answered_500_with_the_correlation_id()
    {
        var owner = await server.OwnerAsync();
        // A fresh id in "N" form, 32 hex digits without hyphens, lets the recorded error row be
        // found on its own.
        var cid = Guid.NewGuid().ToString("N");
        // In Development a body that does not bind throws out of the endpoint.
        using var req = new HttpRequestMessage(HttpMethod.Post, "/auth/device/push-token")
        {
            Content = new StringContent("{\"deviceId\":\"not-a-guid\"}", Encoding.UTF8, "application/json"),
        };
        // Sending the id in the header makes the pipeline use it instead of creating one.
        req.Headers.Add(CorrelationIdMiddleware.HeaderName, cid);

        var res = await owner.SendAsync(req);

        // The 500 body carries the generic error code internal and the correlation id taken from
        // the request.
        Assert.Equal(HttpStatusCode.InternalServerError, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("internal", body.GetProperty("error").GetString());
        Assert.Equal(cid, body.GetProperty("correlation_id").GetString());
        await using var db = new NpgsqlConnection(server.MigratorConnection);
        await db.OpenAsync();
        // The error_events row for this correlation id names the method and path as its source.
        var cmd = new NpgsqlCommand("SELECT source FROM garbebex_core.error_events WHERE correlation_id = @c", db);
        cmd.Parameters.AddWithValue("c", cid);
        Assert.Equal("POST /auth/device/push-token", await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Correlation_id_is_echoed_or_created()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/health");
        req.Headers.Add(CorrelationIdMiddleware.HeaderName, "abc-123");
        var echoed = await server.Client.SendAsync(req);
        var created = await server.Client.GetAsync("/health");

        // A supplied id is echoed unchanged; without one the response still carries a non-blank
        // id.
        Assert.Equal("abc-123", echoed.Headers.GetValues(CorrelationIdMiddleware.HeaderName).Single());
        Assert.False(string.IsNullOrWhiteSpace(created.Headers.GetValues(CorrelationIdMiddleware.HeaderName).Single()));
    }

    [Fact]
    public async Task Empresa_scope_is_set_for_an_authenticated_request_and_cleared_after()
    {
        await using var db = new GarbebexDbContext(new DbContextOptionsBuilder<GarbebexDbContext>()
            .UseNpgsql(server.AppConnection).Options);
        // Reads the garbebex.user_id setting; the second argument of current_setting makes it
        // return null rather than fail when unset, and coalesce turns that into "".
        async Task<string> Scope()
        {
            await db.Database.OpenConnectionAsync();
            await using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "SELECT coalesce(current_setting('garbebex.user_id', true), '')";
            return (string)(await cmd.ExecuteScalarAsync())!;
        }
        string? seen = null;
        // The next delegate records the scope visible while the request is inside the middleware.
        var mw = new EmpresaScopeMiddleware(async _ => seen = await Scope());
        var userId = Guid.NewGuid();
        // The user id is given as a "sub" claim on an identity with authentication type "jwt",
        // which makes the identity authenticated.
        var ctx = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", userId.ToString())], "jwt")),
        };

        await mw.InvokeAsync(ctx, db);
        // During the request the setting holds the user id; after InvokeAsync returns it reads
        // empty again on the same DbContext connection.
        Assert.Equal(userId.ToString(), seen);
        Assert.Equal("", await Scope());

        // A context with no user leaves the setting empty even inside the pipeline.
        await mw.InvokeAsync(new DefaultHttpContext(), db);
        Assert.Equal("", seen);
    }
}
