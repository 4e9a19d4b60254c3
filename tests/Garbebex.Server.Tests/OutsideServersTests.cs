/*
 * Runs the server's jobs that depend on outside services reached at server.StandinsUrl and checks
 * their effects from the server's side. The jobs covered are the refused and reported licence
 * request, registration and heartbeats, the rules watcher applying and rejecting signed sets, the
 * Google sign-in redirect chain, 2FA pushes and the mobile relay. Background jobs finish on their
 * own schedule, so most tests poll with Eventually rather than asserting once. The rules test
 * alters files in the run directory and restores the repository's set at the end, because every
 * test shares the same server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garbebex.Server.Tests;

/// <summary>The server's jobs that rest on the outside servers' stand-ins (issue 6).</summary>
[Collection(ServerCollection.Name)]
public class OutsideServersTests(ServerFixture server)
{
    [Fact]
    public async Task Licence_request_is_refused_by_the_worker_and_reported()
    {
        var owner = await server.OwnerAsync();
        // The issue request is refused by the worker and answered 503 with license_refused in the
        // body.
        var issue = await owner.PostAsync("/licensing/_request-issue", null);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, issue.StatusCode);
        Assert.Contains("license_refused", await issue.Content.ReadAsStringAsync());
        // The status then reports worker_unreachable and keeps the refusal text in last_error.
        var status = await owner.GetFromJsonAsync<JsonElement>("/licensing/status");
        Assert.Equal("worker_unreachable", status.GetProperty("state").GetString());
        Assert.Contains("license_refused", status.GetProperty("last_error").GetString());
        // At least one file in the run's logs folder must hold the startup enrollment failure.
        Assert.Contains(Directory.GetFiles(Path.Combine(server.RunDir, "logs")), f =>
        {
            // FileShare.ReadWrite lets the file be opened while the server still has it open for
            // writing.
            using var log = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return log.ReadToEnd().Contains("machine_enrollment_failed_at_startup");
        });
    }

    [Fact]
    public async Task Registration_and_heartbeats_reach_the_registry()
    {
        // Heartbeats run in the background, so the status is polled until the last one reports ok.
        var state = await Eventually(() => server.Client.GetFromJsonAsync<JsonElement>("/system/registry-status"),
            s => s.GetProperty("lastHeartbeatStatus").GetString() == "ok");
        Assert.NotEqual(JsonValueKind.Null, state.GetProperty("registeredAt").ValueKind);
        var health = (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("registry");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.NotEqual(JsonValueKind.Null, health.GetProperty("lastHeartbeatAt").ValueKind);
        // The machine id the server reports is looked up directly on the registry, which must list
        // it as online.
        var machineId = (await server.Client.GetFromJsonAsync<JsonElement>("/system/machine-id")).GetProperty("machineId").GetString();
        var locate = new HttpRequestMessage(HttpMethod.Get, $"{server.StandinsUrl}/registry/locate/{machineId}") { Headers = { { "X-API-Version", "2026-05-07" } } };
        var located = await (await server.Client.SendAsync(locate)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("online", located.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Rules_watcher_applies_a_newer_signed_set_and_rejects_a_tampered_one()
    {
        // The releases stand-in publishes this folder (GARBEBEX_STANDINS_RULES_DIR) as it is at each request.
        var releases = Directory.CreateDirectory(Path.Combine(server.RunDir, "releases")).FullName;
        var rules = Path.Combine(ServerFixture.Root, "rules");
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(rules, "manifest.json")))!;
        var original = manifest["rules_version"]!.GetValue<string>();
        // Copies every rules file except the manifest, then writes the manifest with only
        // rules_version changed, so each call republishes the repository's rules under a new
        // version.
        void Publish(string version)
        {
            foreach (var f in Directory.GetFiles(rules).Where(f => Path.GetFileName(f) != "manifest.json"))
                File.Copy(f, Path.Combine(releases, Path.GetFileName(f)), overwrite: true);
            manifest["rules_version"] = version;
            File.WriteAllText(Path.Combine(releases, "manifest.json"), manifest.ToJsonString());
        }

        // Up to 240 seconds are allowed because of the watcher's first-poll delay noted below.
        Publish("2026.9.1");
        // The watcher's first poll comes 2 minutes after start, then every GARBEBEX_RULES_POLL_MINUTES.
        await Eventually(() => server.Client.GetFromJsonAsync<JsonElement>("/system/rules-status"),
            s => s.GetProperty("currentVersion").GetString() == "2026.9.1", seconds: 240);

        // Just after that poll: the stand-in signs 2026.9.2 on this request, then a file of it is altered.
        Publish("2026.9.2");
        (await server.Client.GetAsync($"{server.StandinsUrl}/releases/api/rules/manifest")).EnsureSuccessStatusCode();
        // Appending one space changes igv.json after signing, so its SHA-256 no longer matches the
        // manifest.
        File.AppendAllText(Path.Combine(releases, "igv.json"), " ");
        // The watcher rejects the altered set and keeps the version it had applied before.
        var health = await Eventually(async () => (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("rules"),
            r => r.GetProperty("lastCheckResult").GetString() == "rejected");
        Assert.Equal("2026.9.1", health.GetProperty("version").GetString());
        var owner = await server.OwnerAsync();
        // The rejection also reaches the rules audit log with the reason sha256_mismatch.
        await Eventually(() => owner.GetStringAsync("/audit/rules"), s => s.Contains("RULES_UPDATE_REJECTED") && s.Contains("sha256_mismatch"));

        // Back to the repository's set, so the other tests find the rules as the server started with them.
        Publish(original);
        // Waiting for the original version with status ok ensures the restore is applied before
        // the test ends.
        await Eventually(async () => (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("rules"),
            r => r.GetProperty("version").GetString() == original && r.GetProperty("status").GetString() == "ok");
    }

    [Fact]
    public async Task Google_sign_in_runs_through_the_broker_to_the_token_refusal()
    {
        // The redirects are followed through to finalize, which refuses the broker's token with
        // 400 invalid_signature.
        var res = await server.Client.GetAsync("/auth/oauth/google/initiate-redirect"); // server -> broker -> finalize
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        // The final request URI, without its query, shows the chain ended at the server's own
        // finalize endpoint on the fixture's port.
        Assert.Equal($"http://localhost:{server.Port}/auth/oauth/google/finalize", res.RequestMessage!.RequestUri!.GetLeftPart(UriPartial.Path));
        Assert.Equal("invalid_signature", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Two_factor_challenge_is_pushed_to_the_registered_device()
    {
        var owner = await server.OwnerAsync();
        // A unique push token lets this test's pushed messages be fetched on their own.
        var pushToken = "push-" + Guid.NewGuid().ToString("N");
        // The public key is 32 random bytes in Base64; no signature is made with it in this test.
        var device = await owner.PostAsJsonAsync("/auth/device/register", new
        {
            deviceName = "Pixel", platform = "android", publicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), pushToken,
        });
        Assert.Equal(HttpStatusCode.Created, device.StatusCode);
        // Creating a challenge for an operation sends a push to the registered device.
        var challenge = await owner.PostAsJsonAsync("/auth/2fa/challenge", new { operation = "CERRAR_PERIODO", detail = new { periodo = "202601" } });
        Assert.Equal(HttpStatusCode.Created, challenge.StatusCode);
        var id = (await challenge.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challengeId").GetString();
        // Exactly one message went to this token, and its data carries the challenge id returned
        // above.
        var pushed = await server.Client.GetFromJsonAsync<JsonElement>($"{server.StandinsUrl}/fcm/messages?token={pushToken}");
        Assert.Equal(id, pushed.EnumerateArray().Single().GetProperty("message").GetProperty("data").GetProperty("challengeId").GetString());
    }

    [Fact]
    public async Task Phone_request_through_the_relay_reaches_the_server_and_comes_back()
    {
        var owner = await server.OwnerAsync();
        // The QR bind returns a session token for the phone and the relay URL through which it
        // reaches the server.
        var bind = await (await owner.PostAsync("/auth/mobile-bind/qr", null)).Content.ReadFromJsonAsync<JsonElement>();
        var phone = server.Authorized(bind.GetProperty("sessionToken").GetString()!);
        // The relay path may not be ready at once, so /auth/me is retried until it succeeds.
        var me = await Eventually(() => phone.GetAsync(bind.GetProperty("relayUrl").GetString() + "/auth/me"), r => r.IsSuccessStatusCode);
        Assert.Equal(ServerFixture.OwnerEmail, (await me.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("email").GetString());
    }

    /// <summary>
    /// Calls get every 250 ms until done accepts a value, which is returned; once the deadline has
    /// passed, the next unaccepted value fails the assertion and is shown in its message. The first
    /// call always runs, even if the deadline is already past.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T>> get, Func<T, bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await get();
            if (done(value)) return value;
            Assert.True(DateTime.UtcNow < deadline, $"not reached in {seconds}s; last: {value}");
            await Task.Delay(250);
        }
    }
}
