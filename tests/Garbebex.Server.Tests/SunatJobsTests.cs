using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Sire;
using Garbebex.Server.HostedServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace Garbebex.Server.Tests;

/// <summary>Issue 7: the SUNAT-facing jobs against the SUNAT and scraper stand-ins (sample data in RunDir/sunat-data).</summary>
[Collection(ServerCollection.Name)]
public class SunatJobsTests(ServerFixture server)
{
    private const string Ruc = "20601234506";

    [Fact]
    public async Task Bootstrap_and_verify_accept_the_right_key_and_refuse_a_wrong_one()
    {
        var (owner, id) = await AndesAsync();
        var boot = await owner.PostAsync($"/empresas/{id}/bootstrap-cliente-api", null);
        Assert.Equal(HttpStatusCode.Created, boot.StatusCode);
        Assert.Equal($"GARBEBEX-{Ruc}", (await Body(boot)).GetProperty("appName").GetString());
        Assert.Equal("valida", (await Body(await owner.PostAsync($"/empresas/{id}/sol/verify", null))).GetProperty("status").GetString());

        await WithAccountAsync(a => a["clave"] = "OtraClave99", async () =>
        {
            var bad = await owner.PostAsync($"/empresas/{id}/bootstrap-cliente-api", null);
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            Assert.Equal("invalid_clave_sol", (await Body(bad)).GetProperty("error").GetString());
            Assert.Equal("clave_invalida", (await Body(await owner.PostAsync($"/empresas/{id}/sol/verify", null))).GetProperty("status").GetString());
        });
    }

    [Fact]
    public async Task Sire_import_reaches_the_bandeja_and_its_endpoints()
    {
        var (owner, id) = await AndesAsync();
        using var sse = await OpenSseAsync(owner, $"/empresas/{id}/sire/events");
        Task<HttpResponseMessage> Import(string libro) => owner.PostAsJsonAsync($"/empresas/{id}/sire/import", new { periodo = "202611", libros = new[] { libro } });
        // Two concurrent RCE imports for one periodo race, and exactly one is accepted. Which one
        // wins is not fixed, so the next lines match by status.
        var imports = await Task.WhenAll(Import("RCE"), Import("RCE"));
        // A different libro in the same periodo is not held back by the RCE import in flight.
        Assert.Equal(HttpStatusCode.Accepted, (await Import("RVIE")).StatusCode);
        var accepted = Assert.Single(imports, r => r.StatusCode == HttpStatusCode.Accepted);
        var refused = Assert.Single(imports, r => r.StatusCode == HttpStatusCode.Conflict);
        Assert.Equal("import_en_vuelo", (await Body(refused)).GetProperty("error").GetString());
        var jobId = (await Body(accepted)).GetProperty("enqueued")[0].GetProperty("job_id").GetString();

        // This waits up to 60 s for this job's transition to 03, so the GET below sees the settled
        // state.
        Assert.Contains("\"to\":\"03\"", await NextEventAsync(sse, jobId!, 60));
        var job = await Body(await owner.GetAsync($"/empresas/{id}/sire/jobs/{jobId}"));
        Assert.Equal("03", job.GetProperty("cod_estado_proceso").GetString());
        // RVIE records arrive from their own import, so the count is polled rather than read once.
        await Until(async () => (await Body(await owner.GetAsync($"/empresas/{id}/sire/list?periodo=202611"))).GetProperty("rvie_count").GetInt32() == 2);
        var rce = await Body(await owner.GetAsync($"/empresas/{id}/rce/202611"));
        Assert.Equal(2, rce.GetProperty("total").GetInt32());
        Assert.Equal(2, (await Body(await owner.GetAsync($"/empresas/{id}/rvie/202611"))).GetProperty("total").GetInt32());

        var recordId = rce.GetProperty("records")[0].GetProperty("id").GetString();
        var patch = await owner.PatchAsJsonAsync($"/empresas/{id}/sire/records/{recordId}", new { field = "excluido_credito", value = "true" });
        Assert.Equal("true", (await Body(patch)).GetProperty("new_value").GetString());
        var xlsx = await owner.GetAsync($"/empresas/{id}/sire/export?periodo=202611&libro=RCE&format=xlsx");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx.Content.Headers.ContentType?.MediaType);
        // An xlsx file is a ZIP container, which starts with the bytes "PK".
        Assert.Equal("PK"u8.ToArray(), (await xlsx.Content.ReadAsByteArrayAsync())[..2]);
        var refresh = await owner.PostAsJsonAsync($"/empresas/{id}/sire/refresh", new { periodo = "202611", libros = new[] { "RCE" } });
        Assert.Equal(HttpStatusCode.Accepted, refresh.StatusCode);
    }

    [Fact]
    public async Task Archivo_sync_downloads_verifies_and_indexes_the_cce_documents()
    {
        var (owner, id) = await AndesAsync();
        using var sse = await OpenSseAsync(owner, $"/empresas/{id}/archivo/events");
        Task<HttpResponseMessage> Sync() => owner.PostAsJsonAsync($"/empresas/{id}/archivo/sync", new { periodoInicio = "2026-11-01", periodoFin = "2026-11-20" });
        var sync = await Sync();
        Assert.Equal(HttpStatusCode.Accepted, sync.StatusCode);
        var jobId = (await Body(sync)).GetProperty("jobId").GetString();

        // From the 202 on the job is on record and has a channel; a second sync of the range waits for it.
        using var jobSse = await OpenSseAsync(owner, $"/empresas/{id}/archivo/jobs/{jobId}/events");
        // The job must be on record before the 202 returns, so it already reads QUEUED.
        Assert.Equal("QUEUED", (await Body(await owner.GetAsync($"/empresas/{id}/archivo/jobs/{jobId}"))).GetProperty("estado").GetString());
        var again = await Sync();
        // A second sync of the same range is refused with the job already running.
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal(jobId, (await Body(again)).GetProperty("jobId").GetString());
        // The job stream was opened before the conflicting sync, so its terminal event cannot be
        // missed.
        Assert.Contains("\"estado\":\"COMPLETED\"", await NextEventAsync(jobSse, "\"type\":\"terminal\"", 90));

        Assert.Contains("\"type\":\"INGEST_", await NextEventAsync(sse, "INGEST_", 90));
        var job = await Body(await owner.GetAsync($"/empresas/{id}/archivo/jobs/{jobId}"));
        Assert.Equal("COMPLETED", job.GetProperty("estado").GetString());
        Assert.Equal(3, job.GetProperty("comprobantes_descargados").GetInt32());
        // Only these three numbers are counted, so other documents in the range do not change the
        // result.
        var numeros = new[] { 10, 123, 131 };
        JsonElement[] docs = [];
        // Indexing may finish after the job reports COMPLETED, so the list is polled.
        await Until(async () => (docs = (await Body(await owner.GetAsync($"/empresas/{id}/archivo?fechaDesde=2026-11-01&fechaHasta=2026-11-20")))
            .GetProperty("items").EnumerateArray().Where(d => numeros.Contains(d.GetProperty("numero").GetInt32())).ToArray()).Length == 3);
        Assert.All(docs, d => Assert.Equal("VALID", d.GetProperty("signature_status").GetString()));
        var found = (await Body(await owner.GetAsync($"/empresas/{id}/archivo/search?q=proveedora"))).GetProperty("items").EnumerateArray();
        // The search result order is not asserted; only its set of numbers is.
        Assert.Equal([123, 131], found.Select(d => d.GetProperty("numero").GetInt32()).Order());
    }

    [Fact]
    public async Task Internal_cce_token_answers_the_session_or_each_refusal()
    {
        var (owner, id) = await AndesAsync();
        var scraper = new HttpClient { BaseAddress = server.Client.BaseAddress };
        scraper.DefaultRequestHeaders.Add("X-Garbebex-Scraper-Token", server.ScraperToken);
        Task<HttpResponseMessage> Token(HttpClient c, Guid empresa) => c.PostAsJsonAsync("/internal/cce/token", new { empresa });

        Assert.False(string.IsNullOrEmpty((await Body(await Token(scraper, id))).GetProperty("jwtToken").GetString()));
        // The shared client lacks the scraper token header.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Token(server.Client, id)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Token(scraper, Guid.Empty)).StatusCode);
        // A well-formed id with no stored credentials is a 422-style refusal with its own code,
        // not a 400.
        Assert.Equal("credentials_not_provisioned", (await Body(await Token(scraper, Guid.NewGuid()))).GetProperty("error").GetString());
        // Each account change is reverted before the next, so every case starts from the valid
        // account.
        foreach (var (change, error) in new (Action<JsonObject>, string)[]
        {
            (a => a["clave"] = "OtraClave99", "invalid_clave_sol"), (a => a["challenge"] = "captcha", "captcha_detected"),
            (a => a["challenge"] = "mfa", "mfa_detected"), (a => a["challenge"] = "data_update", "data_update_required"),
        })
            await WithAccountAsync(change, async () =>
            {
                var r = await Token(scraper, id);
                Assert.Equal((HttpStatusCode)422, r.StatusCode);
                Assert.Equal(error, (await Body(r)).GetProperty("error").GetString());
            });

        await owner.PostAsync("/admin/vault/lock", null);
        // The finally unlocks the vault even if the assertion fails, so later tests in the
        // collection find it open.
        try { Assert.Equal("vault_locked", (await Body(await Token(scraper, id))).GetProperty("error").GetString()); }
        finally { await VaultSteps.EnsureUnlockedAsync(owner); }
    }

    [Fact]
    public async Task Ruc_lookup_goes_through_the_queue_then_the_cache()
    {
        var owner = await server.OwnerAsync();
        // force=true makes the first lookup skip the cache, so fromCache is false even if this RUC
        // was looked up before.
        var first = await Body(await owner.GetAsync("/sunat/ruc/20100000033?force=true"));
        Assert.Equal("PROVEEDORA LIMA DEMO S.A.", first.GetProperty("razonSocial").GetString());
        Assert.False(first.GetProperty("fromCache").GetBoolean());
        Assert.True((await Body(await owner.GetAsync("/sunat/ruc/20100000033"))).GetProperty("fromCache").GetBoolean());
        var missing = await owner.GetAsync("/sunat/ruc/20000000001");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("ruc_not_found", (await Body(missing)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Portal_feed_fills_notifications_and_sunafil()
    {
        var (owner, id) = await AndesAsync();
        using var feed = await server.Client.PostAsync(server.ScraperHealthUrl + "/portal-feed", new StringContent(""));
        // The response body is the failure message, to show why the feed call failed.
        Assert.True(feed.IsSuccessStatusCode, await feed.Content.ReadAsStringAsync());

        var items = (await Body(await owner.GetAsync($"/empresas/{id}/notifications"))).GetProperty("items").EnumerateArray().ToList();
        var req = Assert.Single(items, n => n.GetProperty("numero_notif").GetString() == "0260011234567");
        var read = await Body(await owner.PostAsync($"/empresas/{id}/notifications/{req.GetProperty("id").GetString()}/mark-read", null));
        Assert.NotEqual(JsonValueKind.Null, read.GetProperty("read_at").ValueKind);
        var estados = (await Body(await owner.GetAsync($"/empresas/{id}/sunafil/estado"))).GetProperty("estados");
        Assert.Equal("PENDIENTE", estados.GetProperty("PLAME").GetString());
        Assert.Equal("AL_DIA", estados.GetProperty("T-REGISTRO").GetString());
    }

    [Fact]
    public async Task Scraper_diagnostics_restart_and_breaker_seen_by_preliquidacion()
    {
        var (owner, id) = await AndesAsync();
        Assert.Equal("standin-1.0", (await Body(await owner.GetAsync("/diagnostics/scraper"))).GetProperty("version").GetString());
        Assert.True((await Body(await owner.PostAsync("/diagnostics/scraper/restart", null))).GetProperty("restart_requested").GetBoolean());
        Assert.True((await Body(await owner.GetAsync("/diagnostics/scraper"))).GetProperty("service_running").GetBoolean());

        // force=true makes every call recompute the source instead of reusing an earlier
        // preliquidacion.
        async Task<string?> Fuente() => (await Body(await owner.PostAsJsonAsync($"/empresas/{id}/preliquidacion/2026-11", new { force = true }))).GetProperty("fuente").GetString();
        Assert.Equal("Open", (await Body(await owner.PostAsync("/diagnostics/sources/sire/trip", null))).GetProperty("state").GetString());
        // With the sire breaker open, preliquidacion falls back to XML_CACHE. The reset in finally
        // keeps the open breaker from leaking into other tests.
        try { Assert.Equal("XML_CACHE", await Fuente()); }
        finally { Assert.Equal("Closed", (await Body(await owner.PostAsync("/diagnostics/sources/sire/reset", null))).GetProperty("state").GetString()); }
        Assert.Equal("SIRE", await Fuente());
    }

    [Fact]
    public async Task Scheduler_tick_enqueues_cce_and_sire_only_for_verified_companies()
    {
        var (owner, id) = await AndesAsync();
        var sinClave = (await Body(await owner.PostAsJsonAsync("/empresas", new { ruc = "20609876507", razonSocial = "COMERCIAL PACIFICO DEMO E.I.R.L." }))).GetProperty("id").GetGuid();
        var now = new DateTimeOffset(DateTime.UtcNow.Date.AddHours(8), TimeSpan.Zero); // 03:00 en Lima, dentro de la ventana
        // This builds the scheduler's dependencies by hand against the server's own Postgres and
        // Redis, so its enqueued jobs show up through the HTTP API.
        var services = new ServiceCollection()
            .AddDbContext<GarbebexDbContext>(o => o.UseNpgsql(server.AppConnection))
            .AddSingleton<IConnectionMultiplexer>(await ConnectionMultiplexer.ConnectAsync(server.RedisConnection))
            .AddSingleton<ISolCredentialVerifier>(new ServerVerifier(owner))
            .AddSingleton(new SourceBreakerRegistry())
            .AddSingleton<ICceImportEnqueuer, RedisCceImportEnqueuer>()
            .AddSingleton<ISireJobQueue, RedisSireJobQueue>().AddSingleton<ISireImportLock, RedisSireImportLock>()
            .AddSingleton<ISireImportEnqueuer, RedisSireImportEnqueuer>()
            .AddLogging().BuildServiceProvider();
        // Zero jitter lets the tick enqueue at once, and the fixed clock keeps it inside the
        // scheduling window.
        var scheduler = new IncrementalSyncSchedulerHostedService(services.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new SchedulerOptions { JitterMaxSegundos = 0 }), new FixedTime(now), NullLogger<IncrementalSyncSchedulerHostedService>.Instance);
        // RunTickAsync is non-public, so it is reached by reflection to run one tick without the
        // hosted loop. If it is renamed, GetMethod returns null and the call throws.
        await (Task)typeof(IncrementalSyncSchedulerHostedService).GetMethod("RunTickAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(scheduler, [CancellationToken.None])!;

        // The periodo is taken at UTC-5. 08:00 UTC is 03:00 the same day there, so it is the UTC
        // date's year and month as yyyyMM.
        var periodo = now.ToOffset(TimeSpan.FromHours(-5)).ToString("yyyyMM");
        await Until(async () => (await Body(await owner.GetAsync($"/empresas/{id}/sire/list?periodo={periodo}"))).GetProperty("jobs").GetArrayLength() > 0);
        // Archivo jobs store the period start as yyyy-MM-01, rebuilt here from the yyyyMM periodo.
        await Until(async () => (await Body(await owner.GetAsync($"/empresas/{id}/archivo/jobs"))).GetProperty("items").EnumerateArray()
            .Any(j => j.GetProperty("periodo_inicio").GetString() == $"{periodo[..4]}-{periodo[4..]}-01"));
        // A company without a verified SOL key must get no jobs from the tick.
        Assert.Empty((await Body(await owner.GetAsync($"/empresas/{sinClave}/archivo/jobs"))).GetProperty("items").EnumerateArray());
    }

    /// <summary>The empresa of the sample account, with the vault open and its SOL key stored and provisioned.</summary>
    public async Task<(HttpClient Owner, Guid Id)> AndesAsync()
    {
        var owner = await server.OwnerAsync();
        await VaultSteps.EnsureUnlockedAsync(owner);
        var id = (await Body(await owner.PostAsJsonAsync("/empresas", new { ruc = Ruc, razonSocial = "ANDES CONTABLE DEMO S.A.C." }))).GetProperty("id").GetGuid();
        // Credentials are stored and bootstrapped only when verify is not already valida, so
        // repeated calls reuse a provisioned company.
        if ((await Body(await owner.PostAsync($"/empresas/{id}/sol/verify", null))).GetProperty("status").GetString() != "valida")
        {
            Assert.True((await owner.PostAsJsonAsync($"/empresas/{id}/sol", new { usuarioSol = "ANDES001", claveSol = "Andes2026" })).IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.Created, (await owner.PostAsync($"/empresas/{id}/bootstrap-cliente-api", null)).StatusCode);
        }
        return (owner, id);
    }

    /// <summary>Changes the sample SOL account at the SUNAT stand-in for the duration of <paramref name="body"/>.</summary>
    private async Task WithAccountAsync(Action<JsonObject> change, Func<Task> body)
    {
        var path = Path.Combine(server.RunDir, "sunat-data", "accounts.json");
        // The original text is written back in finally, so a failing body never leaves the account
        // changed for later tests.
        var original = await File.ReadAllTextAsync(path);
        var accounts = JsonNode.Parse(original)!.AsArray();
        // Single throws unless the RUC appears exactly once in the accounts file.
        change(accounts.Single(a => (string?)a!["ruc"] == Ruc)!.AsObject());
        await File.WriteAllTextAsync(path, accounts.ToJsonString());
        try { await body(); }
        finally { await File.WriteAllTextAsync(path, original); }
    }

    private static async Task<StreamReader> OpenSseAsync(HttpClient client, string url)
    {
        // ResponseHeadersRead returns once headers arrive and keeps the event stream open for
        // reading.
        var res = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
        // The ": connected" comment line confirms the subscription before the test triggers
        // events.
        Assert.Equal(": connected", await reader.ReadLineAsync());
        return reader;
    }

    private static async Task<string> NextEventAsync(StreamReader sse, string contains, int seconds)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // Only data lines are matched. A timeout throws OperationCanceledException, and a server
        // close throws EndOfStreamException.
        while (await sse.ReadLineAsync(cts.Token) is { } line)
            if (line.StartsWith("data:", StringComparison.Ordinal) && line.Contains(contains, StringComparison.Ordinal)) return line;
        throw new EndOfStreamException();
    }

    private static async Task Until(Func<Task<bool>> condition, int seconds = 60)
    {
        // The condition is checked before the deadline, so it always gets at least one try. Probes
        // run every 500 ms.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
    }

    private static async Task<JsonElement> Body(HttpResponseMessage res) => await res.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Only the current time is pinned. Other TimeProvider members keep their base behaviour.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>The scheduler's verifier, answered by the server's own POST /empresas/{id}/sol/verify.</summary>
    private sealed class ServerVerifier(HttpClient owner) : ISolCredentialVerifier
    {
        /// <summary>
        /// A missing or unknown status counts as SUNAT unavailable rather than as a verdict on the
        /// key.
        /// </summary>
        public async Task<ClaveVerificationResult> VerifyClaveAsync(Guid empresaId, CancellationToken ct) =>
            (await Body(await owner.PostAsync($"/empresas/{empresaId}/sol/verify", null, ct))).TryGetProperty("status", out var s)
                ? s.GetString() switch
                {
                    "valida" => ClaveVerificationResult.Valida,
                    "clave_invalida" => ClaveVerificationResult.ClaveInvalida,
                    "sin_credencial" => ClaveVerificationResult.SinCredencial,
                    _ => ClaveVerificationResult.SunatNoDisponible,
                }
                : ClaveVerificationResult.SunatNoDisponible;
    }
}
