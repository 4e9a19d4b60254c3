/*
 * Exercises the company endpoints over HTTP as the owner. It covers creation with RUC validation
 * and idempotent re-creation, and duplicate detection against a row of another user inserted
 * directly with the migrator connection. It also checks row-level isolation of the list and of the
 * application role, normalisation of regimen and clasificacion, and the SOL store refusal while
 * the vault is locked. NewRuc and CreateAsync are public static so other test classes can reuse
 * them. Json shortens awaiting a call and parsing its body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace Garbebex.Server.Tests;

[Collection(ServerCollection.Name)]
public class EmpresaTests(ServerFixture server)
{
    /// <summary>
    /// Builds an 11-character RUC: "20" followed by a 9-digit number from 100000000 up to
    /// 999999999, so each call gets a fresh value that reruns on the same database are unlikely to
    /// repeat.
    /// </summary>
    public static string NewRuc() => "20" + Random.Shared.NextInt64(100_000_000, 1_000_000_000);

    /// <summary>
    /// Posts a company with the given or a fresh RUC and asserts 201 Created before reading the new
    /// id, so a caller passing a RUC the owner already used fails here instead of receiving the
    /// existing id.
    /// </summary>
    public static async Task<Guid> CreateAsync(HttpClient owner, string? ruc = null)
    {
        var res = await owner.PostAsJsonAsync("/empresas", new { ruc = ruc ?? NewRuc(), razonSocial = "Comercial Andina SAC" });
        Assert.Equal(HttpStatusCode.Created, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    private static async Task<JsonElement> Json(Task<HttpResponseMessage> call) =>
        await (await call).Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Owner_creates_and_lists_its_empresas_under_row_level_security()
    {
        var owner = await server.OwnerAsync();
        // A 7-character RUC is refused with the invalid_ruc error code.
        Assert.Equal("invalid_ruc", (await Json(owner.PostAsJsonAsync("/empresas", new { ruc = "2060123", razonSocial = "X" }))).GetProperty("error").GetString());
        var ruc = NewRuc();
        var id = await CreateAsync(owner, ruc);
        // Posting the owner's own RUC a second time answers 200 with the same id instead of a
        // conflict.
        var again = await owner.PostAsJsonAsync("/empresas", new { ruc, razonSocial = "Comercial Andina SAC" });
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        Assert.Equal(id, (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid());

        // A company of another user (the seeded system user), written past RLS.
        var foreignRuc = NewRuc();
        // The migrator connection is not bound by row-level security, so it can insert a company
        // owned by a different user that the owner's requests cannot see.
        await using (var db = new NpgsqlConnection(server.MigratorConnection))
        {
            await db.OpenAsync();
            var cmd = new NpgsqlCommand("INSERT INTO garbebex_core.empresas (id, ruc, razon_social, owner_user_id, created_at) VALUES (@id, @ruc, 'Ajena SAC', '00000000-0000-0000-0000-000000000001', now())", db);
            cmd.Parameters.AddWithValue("id", Guid.NewGuid());
            cmd.Parameters.AddWithValue("ruc", foreignRuc);
            await cmd.ExecuteNonQueryAsync();
        }
        // RUC uniqueness still spans all owners: the hidden row makes the owner's post fail with
        // 409 duplicate_ruc.
        var dup = await owner.PostAsJsonAsync("/empresas", new { ruc = foreignRuc, razonSocial = "Otra" });
        Assert.Equal(HttpStatusCode.Conflict, dup.StatusCode);
        Assert.Equal("duplicate_ruc", (await dup.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // The list holds the owner's RUC but not the other user's, although both rows exist.
        var list = (await owner.GetFromJsonAsync<JsonElement>("/empresas")).EnumerateArray().Select(e => e.GetProperty("ruc").GetString()).ToList();
        Assert.Contains(ruc, list);
        Assert.DoesNotContain(foreignRuc, list);
        // Without the request's user scope the application role sees no company at all.
        await using var app = new NpgsqlConnection(server.AppConnection);
        await app.OpenAsync();
        // count(*) yields a bigint, so the expected value is written as 0L rather than 0.
        Assert.Equal(0L, await new NpgsqlCommand("SELECT count(*) FROM garbebex_core.empresas", app).ExecuteScalarAsync());
    }

    [Fact]
    public async Task Regimen_and_clasificacion_are_normalized_and_invalid_values_refused()
    {
        var owner = await server.OwnerAsync();
        var id = await CreateAsync(owner);

        // " rmt " comes back trimmed and upper-cased as RMT, MYPE is not an accepted regimen, and
        // an unknown company id gives empresa_not_found.
        var regimen = await Json(owner.PutAsJsonAsync($"/empresas/{id}/regimen", new { regimenTributario = " rmt " }));
        Assert.Equal("RMT", regimen.GetProperty("regimenTributario").GetString());
        Assert.Equal("invalid_regimen", (await Json(owner.PutAsJsonAsync($"/empresas/{id}/regimen", new { regimenTributario = "MYPE" }))).GetProperty("error").GetString());
        Assert.Equal("empresa_not_found", (await Json(owner.PutAsJsonAsync($"/empresas/{Guid.NewGuid()}/regimen", new { regimenTributario = "RER" }))).GetProperty("error").GetString());

        // Lower-case rubro and region are upper-cased, and the region is echoed under the name
        // regionTributaria.
        var clasif = await Json(owner.PutAsJsonAsync($"/empresas/{id}/clasificacion", new { rubro = "comercio", region = "amazonia" }));
        Assert.Equal("COMERCIO", clasif.GetProperty("rubro").GetString());
        Assert.Equal("AMAZONIA", clasif.GetProperty("regionTributaria").GetString());
        // This pair is refused as a whole with invalid_clasificacion; the assertion does not show
        // which of the two values is rejected.
        Assert.Equal("invalid_clasificacion", (await Json(owner.PutAsJsonAsync($"/empresas/{id}/clasificacion", new { rubro = "MINERIA", region = "GENERAL" }))).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Sol_store_answers_409_vault_locked_while_the_vault_is_locked()
    {
        var owner = await server.OwnerAsync();
        var id = await CreateAsync(owner);
        // Locking first means the SOL credentials request below is answered 409 vault_locked
        // instead of being stored.
        await VaultSteps.LockAsync(owner);

        var res = await owner.PostAsJsonAsync($"/empresas/{id}/sol", new { usuarioSol = "MODDATOS", claveSol = "moddatos" });
        Assert.Equal(HttpStatusCode.Conflict, res.StatusCode);
        Assert.Equal("vault_locked", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
