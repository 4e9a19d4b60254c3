/*
 * Imports RCE and RVIE records for fresh companies by pushing SIRE results onto the Redis list the
 * import consumer reads. It waits until the records are readable, then checks paged reads, company
 * scoping and the preliquidación computed from those records. EmpresaWithRecordsAsync is the
 * shared setup. AuxAsync creates one AUXILIARY user with SQL on first use and logs it in, and its
 * task is cached in a static field so that user is made once. The last test also inserts an
 * earlier period directly to check how its balance carries into November.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using StackExchange.Redis;

namespace Garbebex.Server.Tests;

/// <summary>RCE/RVIE read (job 6) and preliquidación (job 7), on records brought in through the SIRE import consumer.</summary>
[Collection(ServerCollection.Name)]
public class PreliquidacionTests(ServerFixture server)
{
    /// <summary>
    /// Holds the one auxiliary login task; being static, it is shared by every instance of this
    /// class in the test run.
    /// </summary>
    private static Task<(HttpClient Aux, Guid AuxEmpresa)>? _aux;

    /// <summary>
    /// Creates a company like EmpresaTests.CreateAsync but sets regimenTributario GENERAL at
    /// creation; it is public so HealthAndAuthTests can produce audit events with it.
    /// </summary>
    public static async Task<Guid> NewEmpresaAsync(HttpClient owner)
    {
        var res = await owner.PostAsJsonAsync("/empresas", new { ruc = "20" + Random.Shared.NextInt64(100_000_000, 1_000_000_000), razonSocial = "Andes SAC", regimenTributario = "GENERAL" });
        Assert.Equal(HttpStatusCode.Created, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>Pushes a scraper result (RCE, or RVIE for libro 140000) to the queue the import consumer reads.</summary>
    private async Task ImportAsync(Guid empresa, string libro, object[] lines)
    {
        // libro 140000 marks sales, whose lines go into comprobantes_venta; any other libro puts
        // them into comprobantes and leaves the sales list empty.
        var rvie = libro == "140000";
        var msg = JsonSerializer.Serialize(new
        {
            version = 1, job_id = Guid.NewGuid(), empresa_id = empresa, libro, periodo = "202611", num_ticket = "T" + libro,
            status = "OK", total_lines = lines.Length, comprobantes = rvie ? Array.Empty<object>() : lines, comprobantes_venta = rvie ? lines : Array.Empty<object>(),
        });
        // Each import opens its own Redis connection, and LPUSH puts the message at the head of
        // the list.
        using var redis = await ConnectionMultiplexer.ConnectAsync(server.RedisConnection);
        await redis.GetDatabase().ListLeftPushAsync("garbebex:sire:results", msg);
    }

    /// <summary>
    /// Builds a purchase line for day n of the period with amounts as two-decimal strings and IGV
    /// at 18% of the base, e.g. base 1000 gives igv "180.00" and total "1180.00".
    /// </summary>
    private static object Compra(int n, decimal baseGravada) => new
    {
        periodo = "202611", fecha_emision = $"2026-11-{n:00}T00:00:00Z", numero_comprobante = $"F001-{n}", ruc_emisor = "20100000033",
        tipo_comprobante = "01", moneda = "PEN", base_imponible_gravada = $"{baseGravada:0.00}", igv = $"{baseGravada * 0.18m:0.00}", total = $"{baseGravada * 1.18m:0.00}", raw_line = $"c{n}",
    };

    /// <summary>
    /// Builds a sales line the same way, with a client RUC instead of an issuer RUC and numbers in
    /// series F002.
    /// </summary>
    private static object Venta(int n, decimal baseGravada) => new
    {
        periodo = "202611", fecha_emision = $"2026-11-{n:00}T00:00:00Z", numero_comprobante = $"F002-{n}", tipo_comprobante = "01", ruc_cliente = "20100000033",
        moneda = "PEN", base_imponible_gravada = $"{baseGravada:0.00}", igv = $"{baseGravada * 0.18m:0.00}", total = $"{baseGravada * 1.18m:0.00}", raw_line = $"v{n}",
    };

    private async Task<Guid> EmpresaWithRecordsAsync(HttpClient owner)
    {
        var id = await NewEmpresaAsync(owner);
        // Purchases add up to 1000 + 500 + 100 = 1600 of base and 288 of IGV; sales add up to 3000
        // of base and 540 of IGV.
        await ImportAsync(id, "080000", [Compra(3, 1000m), Compra(4, 500m), Compra(5, 100m)]);
        await ImportAsync(id, "140000", [Venta(6, 2000m), Venta(7, 1000m)]);
        // Polls the RVIE read every 500 ms up to 40 times, about 20 seconds, until both sales are
        // there; it then returns without failing even if they never appear, leaving later
        // assertions to report it.
        for (var i = 0; i < 40 && (await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/rvie/202611")).GetProperty("total").GetInt32() < 2; i++)
            await Task.Delay(500);
        return id;
    }

    /// <summary>An AUXILIARY user (made with SQL, the owner's password) holding access only to a company of its own.</summary>
    private Task<(HttpClient, Guid)> AuxAsync() => _aux ??= MakeAuxAsync();

    private async Task<(HttpClient, Guid)> MakeAuxAsync()
    {
        // A unique email keeps the insert from clashing with an auxiliary user left by an earlier
        // run.
        var email = $"aux-{Guid.NewGuid():N}@estudio.pe";
        var empresa = Guid.NewGuid();
        await using (var db = new NpgsqlConnection(server.MigratorConnection))
        {
            await db.OpenAsync();
            // One statement: u copies the owner's password hash into a new AUXILIARY user, e
            // inserts a company owned by that user, and the last insert grants the user access to
            // it. The user can therefore log in with the owner's password but has access only to
            // this company.
            var cmd = new NpgsqlCommand("""
                WITH u AS (INSERT INTO garbebex_core.users (id, email, nombre, password_hash, role, is_active, created_at)
                    SELECT gen_random_uuid(), @email, 'Auxiliar', password_hash, 'AUXILIARY', true, now() FROM garbebex_core.users WHERE email = @owner RETURNING id),
                e AS (INSERT INTO garbebex_core.empresas (id, ruc, razon_social, owner_user_id, created_at) SELECT @empresa, @ruc, 'Otra SAC', id, now() FROM u)
                INSERT INTO garbebex_core.user_empresa_access (user_id, empresa_id, role) SELECT id, @empresa, 'AUXILIARY' FROM u
                """, db);
            cmd.Parameters.AddWithValue("email", email);
            cmd.Parameters.AddWithValue("owner", ServerFixture.OwnerEmail);
            cmd.Parameters.AddWithValue("empresa", empresa);
            cmd.Parameters.AddWithValue("ruc", "20" + Random.Shared.NextInt64(100_000_000, 1_000_000_000));
            await cmd.ExecuteNonQueryAsync();
        }
        HttpResponseMessage login;
        // Login is throttled per address (10/min) and other classes log in too: wait out a 429.
        while ((login = await server.Client.PostAsJsonAsync("/auth/login", new { email, password = ServerFixture.OwnerPassword })).StatusCode == HttpStatusCode.TooManyRequests)
            await Task.Delay(TimeSpan.FromSeconds(int.Parse(login.Headers.GetValues("Retry-After").First())));
        Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        return (server.Authorized((await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jwt").GetString()!), empresa);
    }

    [Fact]
    public async Task Rce_and_rvie_read_by_page_and_another_company_is_refused()
    {
        var owner = await server.OwnerAsync();
        var id = await EmpresaWithRecordsAsync(owner);

        // Page 2 with page size 2 over 3 purchases holds the single remaining record, while total
        // still counts all 3.
        var page2 = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/rce/202611?page=2&pageSize=2");
        Assert.Equal(3, page2.GetProperty("total").GetInt32());
        Assert.Single(page2.GetProperty("records").EnumerateArray());
        var rvie = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/rvie/202611");
        // The two sales bases add up to 2000 + 1000 = 3000.
        Assert.Equal(3000m, rvie.GetProperty("records").EnumerateArray().Sum(r => r.GetProperty("baseImponibleGravada").GetDecimal()));
        // The RCE path takes the period as yyyyMM, so the hyphenated form is refused with 400.
        var bad = await owner.GetAsync($"/empresas/{id}/rce/2026-11");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var (aux, auxEmpresa) = await AuxAsync();
        // The auxiliary user reading the owner's company is refused with 403
        // forbidden_empresa_scope, while its own company reads as an empty period with total 0.
        var refused = await aux.GetAsync($"/empresas/{id}/rce/202611");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("forbidden_empresa_scope", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(0, (await aux.GetFromJsonAsync<JsonElement>($"/empresas/{auxEmpresa}/rvie/202611")).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Preliquidacion_computes_igv_and_renta_from_the_period_records_and_chains_its_events()
    {
        var owner = await server.OwnerAsync();
        var id = await EmpresaWithRecordsAsync(owner);

        // This endpoint takes the period as yyyy-MM, unlike the RCE and RVIE reads.
        var calc = await (await owner.PostAsync($"/empresas/{id}/preliquidacion/2026-11", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("CALCULADA", calc.GetProperty("event_type").GetString());
        // IGV to pay is 540 − 288 = 252, and the income advance of 45 is 1.5% of the 3000 sales
        // base.
        Assert.Equal(288m, calc.GetProperty("igv_compras").GetDecimal());
        Assert.Equal(540m, calc.GetProperty("igv_ventas").GetDecimal());
        Assert.Equal(252m, calc.GetProperty("igv_a_pagar").GetDecimal());
        Assert.Equal(45m, calc.GetProperty("renta_pago_a_cuenta").GetDecimal()); // 3000 × renta.general_porcentaje_fijo
        Assert.Equal("SIRE", calc.GetProperty("fuente").GetString());
        // The result records the rules version the server currently has applied.
        Assert.Equal((await owner.GetFromJsonAsync<JsonElement>("/system/rules-status")).GetProperty("currentVersion").GetString(), calc.GetProperty("rules_version_used").GetString());

        // A second calculation of the same period is recorded as RECALCULADA, and the stored
        // snapshot keeps the same 252.
        var again = await (await owner.PostAsync($"/empresas/{id}/preliquidacion/2026-11", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("RECALCULADA", again.GetProperty("event_type").GetString());
        var snapshot = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/preliquidacion/2026-11");
        Assert.Equal(252m, snapshot.GetProperty("igv_a_pagar").GetDecimal());
        var events = (await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/preliquidacion/2026-11/events")).GetProperty("events").EnumerateArray().ToList();
        Assert.Equal(2, events.Count);
        // The hash chain links the two events: the prev_hash of the first listed equals the
        // curr_hash of the second, so the list gives the later event first.
        Assert.Equal(events[1].GetProperty("curr_hash").GetString(), events[0].GetProperty("prev_hash").GetString());

        // Month 13 is refused with periodo_invalido, and October has no preliquidación yet, so
        // reading it gives 404.
        var invalid = await owner.PostAsync($"/empresas/{id}/preliquidacion/2026-13", null);
        Assert.Equal("periodo_invalido", (await invalid.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/empresas/{id}/preliquidacion/2026-10")).StatusCode);
        var (aux, auxEmpresa) = await AuxAsync();
        // The auxiliary user's role on its own company is not enough to calculate, which is
        // refused with rol_insuficiente.
        var readOnly = await aux.PostAsync($"/empresas/{auxEmpresa}/preliquidacion/2026-11", null);
        Assert.Equal("rol_insuficiente", (await readOnly.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // October left a balance in favour of 100: November pays 540 − 288 − 100.
        await using (var db = new NpgsqlConnection(server.MigratorConnection))
        {
            await db.OpenAsync();
            var cmd = new NpgsqlCommand("""
                INSERT INTO garbebex_core.preliquidaciones (empresa_id, periodo, igv_compras, igv_ventas, credito_fiscal, renta_pago_a_cuenta, regimen_renta)
                VALUES (@empresa, '2026-10-01', 100, 0, 100, 0, 'PORCENTAJE_FIJO')
                """, db);
            cmd.Parameters.AddWithValue("empresa", id);
            await cmd.ExecuteNonQueryAsync();
        }
        // Recalculating November now uses October's credito_fiscal of 100, leaving no credit and
        // 152 to pay; the stored snapshot shows the same 152.
        var carried = await (await owner.PostAsync($"/empresas/{id}/preliquidacion/2026-11", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((0m, 152m), (carried.GetProperty("credito_fiscal").GetDecimal(), carried.GetProperty("igv_a_pagar").GetDecimal()));
        Assert.Equal(152m, (await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/preliquidacion/2026-11")).GetProperty("igv_a_pagar").GetDecimal());
    }
}
