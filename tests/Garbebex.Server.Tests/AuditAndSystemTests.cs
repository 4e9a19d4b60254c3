using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace Garbebex.Server.Tests;

/// <summary>Audit routes (job 9) and system/diagnostics (job 10).</summary>
[Collection(ServerCollection.Name)]
public class AuditAndSystemTests(ServerFixture server)
{
    /// <summary>Rewrites one auth_events payload as the table owner, past the no-update trigger.</summary>
    private async Task SetAuthPayloadAsync(long id, string payload)
    {
        // Runs on the migrator connection because disabling the trigger needs the table owner.
        await using var db = new NpgsqlConnection(server.MigratorConnection);
        await db.OpenAsync();
        var cmd = new NpgsqlCommand("""
            ALTER TABLE garbebex_core.auth_events DISABLE TRIGGER auth_events_no_update;
            UPDATE garbebex_core.auth_events SET payload = @p::jsonb WHERE id = @id;
            ALTER TABLE garbebex_core.auth_events ENABLE TRIGGER auth_events_no_update;
            """, db);
        cmd.Parameters.AddWithValue("p", payload);
        cmd.Parameters.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Audit_chains_are_listed_and_verified_and_an_altered_row_is_reported_as_the_break()
    {
        var owner = await server.OwnerAsync();
        // The owner's signup is the first SIGNUP_OWNER event this user has.
        var signup = (await owner.GetFromJsonAsync<JsonElement>("/audit/auth?eventType=SIGNUP_OWNER")).GetProperty("events")[0];
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/auth/stats")).GetProperty("totalEvents").GetInt64() >= 2);
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/auth/verify-chain")).GetProperty("valid").GetBoolean());

        var id = signup.GetProperty("id").GetInt64();
        var original = signup.GetProperty("payload_json").GetRawText();
        // Changing the payload breaks that row's hash, so verification must name this row's id as
        // the break.
        await SetAuthPayloadAsync(id, """{"email":"otro@estudio.pe"}""");
        try
        {
            var broken = await owner.GetFromJsonAsync<JsonElement>("/audit/auth/verify-chain");
            Assert.False(broken.GetProperty("valid").GetBoolean());
            Assert.Equal(id, broken.GetProperty("brokenAt").GetInt64());
        }
        finally { await SetAuthPayloadAsync(id, original); }
        // With the original payload back, the chain verifies again.
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/auth/verify-chain")).GetProperty("valid").GetBoolean());

        // Two companies in a row leave a SOL event linked to a real hash: the reset only clears placeholder chains.
        await PreliquidacionTests.NewEmpresaAsync(owner);
        await PreliquidacionTests.NewEmpresaAsync(owner);
        Assert.Contains((await owner.GetFromJsonAsync<JsonElement>("/audit/sol?eventType=EMPRESA_CREATED")).GetProperty("items").EnumerateArray(),
            e => e.GetProperty("eventType").GetString() == "EMPRESA_CREATED");
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/sol/stats")).GetProperty("counts_by_type").GetProperty("EMPRESA_CREATED").GetInt32() >= 2);
        // Only checks that a verdict is given. Other tests on the shared server may leave this
        // chain in either state.
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/sol/verify-chain")).TryGetProperty("valid", out _));
        var reset = await owner.PostAsync("/admin/audit/sol/reset-chain", null);
        // The reset is refused with 409 and the chain is kept.
        Assert.Equal(HttpStatusCode.Conflict, reset.StatusCode);
        Assert.Equal("chain_reset_rejected", (await reset.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        Assert.Equal(JsonValueKind.Array, (await owner.GetFromJsonAsync<JsonElement>("/audit/rules")).GetProperty("events").ValueKind);
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/audit/rules/verify-chain")).GetProperty("valid").GetBoolean());
    }

    [Fact]
    public async Task System_routes_answer_and_a_broken_rules_folder_is_refused_keeping_the_loaded_set()
    {
        var owner = await server.OwnerAsync();
        var health = await server.Client.GetFromJsonAsync<JsonElement>("/health");
        // The unauthenticated health route and the owner's system route must report the same
        // machine id.
        Assert.Equal(health.GetProperty("machineId").GetString(), (await owner.GetFromJsonAsync<JsonElement>("/system/machine-id")).GetProperty("machineId").GetString());
        var study = await owner.GetFromJsonAsync<JsonElement>("/system/study-info");
        Assert.Equal("Estudio Ana", study.GetProperty("nombre").GetString());
        Assert.True(study.GetProperty("ownerExists").GetBoolean());
        Assert.Equal(server.StandinsUrl + "/registry", (await owner.GetFromJsonAsync<JsonElement>("/system/registry-status")).GetProperty("baseUrl").GetString());

        var status = await owner.GetFromJsonAsync<JsonElement>("/system/rules-status");
        Assert.True(status.GetProperty("allValid").GetBoolean());
        var broken = Directory.CreateTempSubdirectory().FullName;
        // The manifest is well formed while igv.json is truncated JSON, so validation fails on a
        // rule file rather than on the manifest.
        File.WriteAllText(Path.Combine(broken, "manifest.json"), """{"schema_version":1,"rules_version":"9.9.9"}""");
        File.WriteAllText(Path.Combine(broken, "igv.json"), "{");
        var refused = await owner.PostAsJsonAsync("/system/rules-reload", new { rulesDirectory = broken });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        var error = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("validation_failed", error.GetProperty("error").GetString());
        // The refusal reports the version still loaded.
        Assert.Equal(status.GetProperty("currentVersion").GetString(), error.GetProperty("currentVersion").GetString());
        // Byte-for-byte the same status after the refusal: the loaded rule set was not replaced.
        Assert.Equal(status.GetRawText(), (await owner.GetFromJsonAsync<JsonElement>("/system/rules-status")).GetRawText());
    }

    [Fact]
    public async Task Diagnostic_bundle_holds_the_logs_and_no_secrets()
    {
        var owner = await server.OwnerAsync();
        // The server writes the bundle to disk and returns its path. The test opens that file on
        // the same filesystem.
        var path = (await (await owner.PostAsync("/admin/diagnostic-bundle", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("path").GetString()!;
        using var zip = ZipFile.OpenRead(path);
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("logs/") && e.Length > 0);
        var text = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        // This startup log line proves the logs are in the bundle.
        Assert.Contains("Garbebex.Server escuchando", text);
        // Neither the owner's bearer token, the scraper token, the owner password nor the database
        // password fragment may appear in any entry.
        foreach (var secret in new[] { owner.DefaultRequestHeaders.Authorization!.Parameter!, server.ScraperToken, ServerFixture.OwnerPassword, "Password=garbebex_app" })
            Assert.DoesNotContain(secret, text);
    }
}
