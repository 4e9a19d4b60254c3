using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Auth.TwoFactor;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Persistence.Repositories;
using Garbebex.Server.BackgroundServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using NSec.Cryptography;

namespace Garbebex.Server.Tests;

/// <summary>A phone registered for the owner: its Ed25519 key and a client on its mobile session.</summary>
public sealed record Phone(Guid Id, Key Key, string Jwt, HttpClient Client)
{
    public static async Task<Phone> RegisterAsync(ServerFixture server, HttpClient owner)
    {
        // The public key is sent as raw bytes in base64. The private key stays in the test and
        // signs challenges.
        var key = Key.Create(SignatureAlgorithm.Ed25519);
        var res = await owner.PostAsJsonAsync("/auth/device/register", new
        {
            deviceName = "Pixel", platform = "android",
            publicKey = Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey)),
        });
        Assert.Equal(HttpStatusCode.Created, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        // This session token is a mobile session, unlike the owner's, which is why Client differs
        // from the owner client.
        var jwt = body.GetProperty("sessionToken").GetString()!;
        return new Phone(body.GetProperty("id").GetGuid(), key, jwt, server.Authorized(jwt));
    }

    public string Sign(byte[] message) => Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(Key, message));
}

/// <summary>The vault persists across the shared server's tests: every test brings it to the state it needs.</summary>
public static class VaultSteps
{
    /// <summary>
    /// Shared constants, so any test can unlock a vault that another test initialized.
    /// </summary>
    public const string OwnerSecret = "Secreto-Dueno-2026";
    public const string Passphrase = "frase de recuperacion larga 2026";

    public static async Task<JsonElement> StatusAsync(HttpClient c) => await c.GetFromJsonAsync<JsonElement>("/vault/status");

    public static async Task EnsureInitializedAsync(HttpClient owner)
    {
        var res = await owner.PostAsJsonAsync("/vault/init", new { ownerSecret = OwnerSecret, recoveryPassphrase = Passphrase });
        // 201 on the first run and 409 afterwards are both fine, so test order does not matter.
        Assert.True(res.StatusCode is HttpStatusCode.Created or HttpStatusCode.Conflict, await res.Content.ReadAsStringAsync());
    }

    public static async Task EnsureUnlockedAsync(HttpClient owner)
    {
        await EnsureInitializedAsync(owner);
        // Skips the unlock when the vault is already open.
        if ((await StatusAsync(owner)).GetProperty("status").GetString() == "ok") return;
        var res = await owner.PostAsJsonAsync("/vault/unlock/passphrase", new { recoveryPassphrase = Passphrase });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
    }

    public static async Task LockAsync(HttpClient owner)
    {
        // Initializes first, so the lock acts on an existing vault whatever ran before.
        await EnsureInitializedAsync(owner);
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync("/admin/vault/lock", null)).StatusCode);
    }
}

[Collection(ServerCollection.Name)]
public class DeviceAndVaultTests(ServerFixture server)
{
    /// <summary>
    /// Throws if the body has no "error" property.
    /// </summary>
    private static async Task<string?> Error(HttpResponseMessage res) =>
        (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    [Fact]
    public async Task Phone_approves_a_2fa_challenge_with_its_key_and_a_wrong_signature_is_refused()
    {
        var owner = await server.OwnerAsync();
        var phone = await Phone.RegisterAsync(server, owner);
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsJsonAsync("/auth/device/push-token", new { deviceId = phone.Id, pushToken = "fcm-token-1" })).StatusCode);
        var created = await owner.PostAsJsonAsync("/auth/2fa/challenge", new { operation = "APROBAR_USUARIO", detail = new { usuario = "aux@estudio.pe" } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challengeId").GetGuid();

        // The owner's session gets 403 on the pending list; only a mobile session may read it.
        Assert.Equal(HttpStatusCode.Forbidden, (await owner.GetAsync("/auth/2fa/challenges/pending")).StatusCode);
        var pending = (await phone.Client.GetFromJsonAsync<JsonElement>("/auth/2fa/challenges/pending"))
            .EnumerateArray().Single(c => c.GetProperty("challengeId").GetGuid() == id);
        using (var ws = new ClientWebSocket())
        {
            ws.Options.SetRequestHeader("Authorization", "Bearer " + phone.Jwt);
            await ws.ConnectAsync(new Uri($"ws://localhost:{server.Port}/auth/2fa/challenges/ws"), default);
            var buf = new byte[64 * 1024];
            // The first frame must carry the pending challenge id. The socket gets 10 seconds and
            // a 64 KiB buffer for that frame.
            var frame = await ws.ReceiveAsync(buf, new CancellationTokenSource(10_000).Token);
            Assert.Contains(id.ToString(), Encoding.UTF8.GetString(buf, 0, frame.Count));
        }

        // One timestamp is used both in the signed message and in the request body, since both are
        // built from the same values.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        byte[] Message(bool approved) => ChallengeMessageBuilder.Build(id, "APROBAR_USUARIO",
            pending.GetProperty("canonicalMessage").GetString()!, approved, false, ts);
        object Verify(string signature) => new { challengeId = id, deviceId = phone.Id, approved = true, signature, biometricUsed = false, timestamp = ts };

        // The message is signed with approved=false but the body claims approved=true. The
        // signature then covers a different message and is refused with 401.
        var forged = await phone.Client.PostAsJsonAsync("/auth/2fa/verify", Verify(phone.Sign(Message(false))));
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal("invalid_signature", await Error(forged));
        var ok = await phone.Client.PostAsJsonAsync("/auth/2fa/verify", Verify(phone.Sign(Message(true))));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var status = await owner.GetFromJsonAsync<JsonElement>($"/auth/2fa/challenges/{id}/status");
        Assert.Equal("approved", status.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Mobile_bind_qr_gives_the_relay_url_and_a_mobile_session()
    {
        var owner = await server.OwnerAsync();
        var qr = await (await owner.PostAsync("/auth/mobile-bind/qr", null)).Content.ReadFromJsonAsync<JsonElement>();
        var machineId = (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("machineId").GetString();

        // The relay URL ends in this machine's id, as reported by /health.
        Assert.EndsWith("/" + machineId, qr.GetProperty("relayUrl").GetString());
        var mobile = server.Authorized(qr.GetProperty("sessionToken").GetString()!);
        // The QR session acts as a mobile session: 200 here where the owner's session gets 403.
        Assert.Equal(HttpStatusCode.OK, (await mobile.GetAsync("/auth/2fa/challenges/pending")).StatusCode);
    }

    [Fact]
    public async Task Cleanup_service_purges_challenges_expired_longer_than_the_setting()
    {
        var owner = await server.OwnerAsync();
        var userId = (await owner.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("user_id").GetGuid();
        Guid old = Guid.NewGuid(), recent = Guid.NewGuid();
        await using var db = new NpgsqlConnection(server.MigratorConnection);
        await db.OpenAsync();
        // Written directly with past expiries: 2 days and 1 hour. With default TwoFactorOptions
        // the assertion requires the purge threshold to fall between the two.
        var insert = new NpgsqlCommand("""
            INSERT INTO garbebex_core.auth_challenges (id, user_id, operation, detail, expires_at) VALUES
              (@old, @u, 'APROBAR_USUARIO', '{}', now() - interval '2 days'),
              (@recent, @u, 'APROBAR_USUARIO', '{}', now() - interval '1 hour')
            """, db);
        insert.Parameters.AddWithValue("old", old);
        insert.Parameters.AddWithValue("recent", recent);
        insert.Parameters.AddWithValue("u", userId);
        await insert.ExecuteNonQueryAsync();

        // A separate container runs the service in-process on the application connection with
        // default options, without waiting on the server's own schedule.
        var services = new ServiceCollection()
            .AddDbContext<GarbebexDbContext>(o => o.UseNpgsql(server.AppConnection))
            .AddSingleton(TimeProvider.System)
            .AddScoped<IAuthChallengeRepository, AuthChallengeRepository>();
        services.AddOptions<TwoFactorOptions>();
        await using var sp = services.BuildServiceProvider();
        var cleanup = new AuthChallengeCleanupService(sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<IOptionsMonitor<TwoFactorOptions>>(), TimeProvider.System,
            NullLogger<AuthChallengeCleanupService>.Instance);
        // array_agg gives NULL when neither row is left. The Guid[] cast is then null and .Length
        // throws, so the recent row must survive.
        var left = new NpgsqlCommand("SELECT array_agg(id) FROM garbebex_core.auth_challenges WHERE id IN (@old, @recent)", db);
        left.Parameters.AddWithValue("old", old);
        left.Parameters.AddWithValue("recent", recent);

        await cleanup.StartAsync(default);
        // Polls for at most 50 × 200 ms = 10 s until only one of the two rows is left.
        for (var i = 0; i < 50 && ((Guid[])(await left.ExecuteScalarAsync())!).Length > 1; i++) await Task.Delay(200);
        await cleanup.StopAsync(default);

        Assert.Equal([recent], (Guid[])(await left.ExecuteScalarAsync())!);
    }

    [Fact]
    public async Task Vault_initializes_once_and_unlocks_only_with_the_right_passphrase()
    {
        var owner = await server.OwnerAsync();
        // "corta" is refused as a weak passphrase whatever the vault's state.
        var weak = await owner.PostAsJsonAsync("/vault/init", new { ownerSecret = VaultSteps.OwnerSecret, recoveryPassphrase = "corta" });
        Assert.Equal("weak_passphrase", await Error(weak));
        await VaultSteps.EnsureInitializedAsync(owner);
        // A second init is always 409, even with the same secrets.
        var again = await owner.PostAsJsonAsync("/vault/init", new { ownerSecret = VaultSteps.OwnerSecret, recoveryPassphrase = VaultSteps.Passphrase });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        await VaultSteps.LockAsync(owner);
        Assert.Equal("locked", (await VaultSteps.StatusAsync(owner)).GetProperty("status").GetString());
        var wrong = await owner.PostAsJsonAsync("/vault/unlock/passphrase", new { recoveryPassphrase = "otra frase cualquiera 2026" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("incorrect_passphrase", await Error(wrong));
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsJsonAsync("/vault/unlock/passphrase", new { recoveryPassphrase = VaultSteps.Passphrase })).StatusCode);
        var status = await VaultSteps.StatusAsync(owner);
        Assert.Equal("ok", status.GetProperty("status").GetString());
        Assert.Equal("passphrase", status.GetProperty("unlockVia").GetString());

        var badReseal = await owner.PostAsJsonAsync("/vault/init/reseal", new { ownerSecret = "Otro-Secreto-2026", recoveryPassphrase = VaultSteps.Passphrase });
        // Wrong secrets are reported even though this machine has no TPM, so the secrets are
        // checked before TPM availability.
        Assert.Equal("incorrect_secrets", await Error(badReseal));
        // No TPM on this machine: the reseal has nothing to seal into.
        var reseal = await owner.PostAsJsonAsync("/vault/init/reseal", new { ownerSecret = VaultSteps.OwnerSecret, recoveryPassphrase = VaultSteps.Passphrase });
        Assert.Equal("tpm_unavailable", await Error(reseal));
    }

    [Fact]
    public async Task Vault_unlock_challenge_is_verified_with_the_device_key_and_without_tpm_asks_for_the_passphrase()
    {
        var owner = await server.OwnerAsync();
        var phone = await Phone.RegisterAsync(server, owner);
        await VaultSteps.LockAsync(owner);

        // The phone signs the raw nonce bytes, not their base64 text.
        var challenge = await (await owner.PostAsJsonAsync("/vault/unlock/challenge", new { deviceId = phone.Id }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var verify = new
        {
            challengeId = challenge.GetProperty("challengeId").GetGuid(),
            signatureB64 = phone.Sign(Convert.FromBase64String(challenge.GetProperty("nonceB64").GetString()!)),
        };
        var res = await owner.PostAsJsonAsync("/vault/unlock/verify", verify);
        // A valid device signature without a TPM only yields "requires_passphrase"; the vault
        // stays locked.
        Assert.Equal("requires_passphrase", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        var replay = await owner.PostAsJsonAsync("/vault/unlock/verify", verify);
        // A challenge is single-use: reusing it gives 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, replay.StatusCode);
        Assert.Equal("locked", (await VaultSteps.StatusAsync(owner)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Diag_test_use_decrypts_the_stored_clave_only_while_unlocked()
    {
        var owner = await server.OwnerAsync();
        // Must be unlocked first: storing SOL credentials answers vault_locked while locked.
        await VaultSteps.EnsureUnlockedAsync(owner);
        var empresa = await EmpresaTests.CreateAsync(owner);
        Assert.Equal(HttpStatusCode.Created, (await owner.PostAsJsonAsync($"/empresas/{empresa}/sol", new { usuarioSol = "MODDATOS", claveSol = "moddatos" })).StatusCode);

        var used = await owner.PostAsJsonAsync("/vault/diag/test-use", new { empresaId = empresa });
        // The route returns the uppercase hex SHA-256 of the decrypted clave, which is what
        // Convert.ToHexString produces.
        Assert.Equal(Convert.ToHexString(SHA256.HashData("moddatos"u8)),
            (await used.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hash").GetString());
        await VaultSteps.LockAsync(owner);
        // The stored clave cannot be decrypted once the vault is locked again.
        Assert.Equal("vault_locked", await Error(await owner.PostAsJsonAsync("/vault/diag/test-use", new { empresaId = empresa })));
    }
}
