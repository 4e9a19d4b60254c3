/*
 * Checks the health snapshot and the owner's authentication flow against the shared server. Every
 * health block must be present with the fields the desktop client reads. Login and logout must act
 * on a single session. Owner sign-up must refuse weak passwords and a second owner before the
 * per-address sign-up limit answers 429. All tests share one fixture, so the sign-up attempts made
 * here count toward the same limit as the owner's own sign-up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Garbebex.Server.Tests;

[Collection(ServerCollection.Name)]
public class HealthAndAuthTests(ServerFixture server)
{
    [Fact]
    public async Task Health_reports_every_block_with_the_names_the_desktop_reads()
    {
        // The sign-up and a company's creation leave auth and SOL audit events for the counts.
        await PreliquidacionTests.NewEmpresaAsync(await server.OwnerAsync());
        // The health request goes through the unauthenticated client.
        var h = await server.Client.GetFromJsonAsync<JsonElement>("/health");

        // Only presence is checked for these nine blocks; the lines below then check the
        // individual values the desktop client depends on.
        foreach (var block in new[] { "database", "cache", "auth", "vault", "rules", "registry", "licensing", "audit", "errors" })
            Assert.True(h.TryGetProperty(block, out _), block);
        // HealthSnapshotDto / *HealthDto of 001 Models/Api.
        Assert.False(string.IsNullOrEmpty(h.GetProperty("machineId").GetString()));
        Assert.False(string.IsNullOrEmpty(h.GetProperty("version").GetString()));
        foreach (var block in new[] { "licensing", "vault", "registry" })
            Assert.False(string.IsNullOrEmpty(h.GetProperty(block).GetProperty("status").GetString()), block);
        Assert.Equal(JsonValueKind.Number, h.GetProperty("auth").GetProperty("twoFactor").GetProperty("devicesRegistered").ValueKind);
        Assert.False(string.IsNullOrEmpty(h.GetProperty("rules").GetProperty("version").GetString()));
        Assert.Equal(JsonValueKind.Number, h.GetProperty("errors").GetProperty("totalLast24h").ValueKind);
        // Both audit counts must be above zero, which the sign-up and company creation at the top
        // of the test are there to ensure even on a fresh database.
        Assert.True(h.GetProperty("auth").GetProperty("audit").GetProperty("totalEvents").GetInt64() > 0);
        Assert.True(h.GetProperty("audit").GetProperty("sol").GetProperty("totalEvents").GetInt64() > 0);
    }

    [Fact]
    public async Task Owner_logs_in_reads_me_and_logs_out_only_its_own_session()
    {
        var owner = await server.OwnerAsync();
        var me = await owner.GetFromJsonAsync<JsonElement>("/auth/me");
        Assert.Equal(ServerFixture.OwnerEmail, me.GetProperty("email").GetString());
        Assert.Equal("OWNER", me.GetProperty("role").GetString());

        // A wrong password for the real owner email is refused with 401 and the
        // invalid_credentials code.
        var wrong = await server.Client.PostAsJsonAsync("/auth/login", new { email = ServerFixture.OwnerEmail, password = "Incorrecta#2026" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("invalid_credentials", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // A second login yields a separate JWT, so logging it out can be checked without touching
        // the owner's own client.
        var second = server.Authorized((await server.LoginAsync(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword)).GetProperty("jwt").GetString()!);
        Assert.Equal(HttpStatusCode.NoContent, (await second.PostAsync("/auth/logout", null)).StatusCode);
        var revoked = await second.GetAsync("/auth/me");
        // After logout the same token is refused with reason session_revoked, while the owner's
        // earlier session keeps answering 200.
        Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
        Assert.Equal("session_revoked", (await revoked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/auth/me")).StatusCode);
    }

    [Fact]
    public async Task Signup_refuses_weak_password_and_second_owner_then_throttles()
    {
        await server.OwnerAsync(); // the owner's own sign-up must not be the one throttled
        Task<HttpResponseMessage> Signup(string password) => server.Client.PostAsJsonAsync("/auth/signup-owner",
            new { email = "otro@estudio.pe", password, nombre = "Otro", nombreEstudio = "Otro Estudio" });

        // A short password fails with 400 validation_failed even though an owner already exists,
        // so validation runs before the owner-exists check.
        var weak = await Signup("corta");
        Assert.Equal(HttpStatusCode.BadRequest, weak.StatusCode);
        Assert.Equal("validation_failed", (await weak.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // A valid request still fails with 409 owner_already_exists, since the fixture's owner is
        // already registered.
        var second = await Signup("OtraClave#Segura2026");
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        Assert.Equal("owner_already_exists", (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // SignupRateLimit: 3 per address per 10 minutes (the owner's, the two above).
        var res = await Signup("OtraClave#Segura2026");
        // This next attempt from the same address is refused with 429 and carries a Retry-After
        // header.
        Assert.Equal(HttpStatusCode.TooManyRequests, res.StatusCode);
        Assert.NotNull(res.Headers.RetryAfter);
    }
}
