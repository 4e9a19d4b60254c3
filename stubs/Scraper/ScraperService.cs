// `garbebex-scraper serve`: stand-in for the long-running scraper service (issue 7). Settings (env, shared with the server):
//   GARBEBEX_SCRAPER_HEALTH_URL  listen address, default http://127.0.0.1:5102: GET health (as 002 Scraper/ScraperProcessManager
//                                reads it) and POST portal-feed (runs the mailbox/SUNAFIL feed now, answers what it did)
//   GARBEBEX_REDIS_CONNECTION    default 127.0.0.1:6379
//   GARBEBEX_SCRAPER_API_TOKEN   sent as X-Garbebex-Scraper-Token on the server's /internal routes
//   GARBEBEX_SCRAPER_SERVER_URL  default http://127.0.0.1:{GARBEBEX_SERVER_PORT or 5000}
//   GARBEBEX_SCRAPER_PORTAL_INTERVAL_MINUTES  mailbox/SUNAFIL feed period, default 30 (also once at start)
// Work: SIRE jobs (garbebex:sire:jobs:high, then :normal) -> /internal/sire/token -> SUNAT proposal + casillas ->
// RceImportResultMessage on garbebex:sire:results; RUC queries (garbebex:sunat:ruc:query -> garbebex:sunat:ruc:results:{ruc});
// feed: /internal/empresas/active-with-sol -> portal-credentials -> SUNAT buzón/SUNAFIL -> /internal/notifications|sunafil/upsert.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StackExchange.Redis;

namespace Garbebex.Stubs.Scraper;

internal static class ScraperService
{
    private const string Version = "standin-1.0";
    private const string JobsHigh = "garbebex:sire:jobs:high";
    private const string JobsNormal = "garbebex:sire:jobs:normal";
    private const string SireResults = "garbebex:sire:results";
    private const string RucQuery = "garbebex:sunat:ruc:query";

    private static readonly string[] RceText = ["numero_comprobante", "ruc_emisor", "razon_social_emisor", "tipo_comprobante", "moneda"];
    private static readonly string[] RceRequired = ["numero_comprobante", "ruc_emisor", "tipo_comprobante", "moneda"];
    private static readonly string[] RceAmounts = ["tipo_cambio", "base_imponible_gravada", "igv", "igv_dgng", "igv_dng", "isc", "total"];
    private static readonly string[] RvieText = ["numero_comprobante", "tipo_comprobante", "ruc_cliente", "razon_social_cliente", "moneda"];
    private static readonly string[] RvieRequired = ["numero_comprobante", "tipo_comprobante", "moneda"];
    private static readonly string[] RvieAmounts = ["tipo_cambio", "base_imponible_gravada", "base_imponible_exonerada", "base_imponible_inafecta", "igv", "total"];
    private static readonly (string Operation, string Path, string Upsert)[] Feeds =
        [("SCRAPE_BUZON_SOL", "buzon", "internal/notifications/upsert"), ("SCRAPE_SUNAFIL", "sunafil", "internal/sunafil/upsert")];

    private static readonly DateTimeOffset RunningSince = DateTimeOffset.UtcNow;
    private static readonly SemaphoreSlim FeedGate = new(1, 1);
    private static DateTimeOffset? _lastJobAt;
    private static string? _lastError;
    private static IDatabase _db = null!;
    private static HttpClient _server = null!;

    public static async Task RunAsync()
    {
        var healthUrl = (Env("GARBEBEX_SCRAPER_HEALTH_URL") ?? "http://127.0.0.1:5102").TrimEnd('/') + "/";
        var serverUrl = Env("GARBEBEX_SCRAPER_SERVER_URL") ?? $"http://127.0.0.1:{Env("GARBEBEX_SERVER_PORT") ?? "5000"}";
        var every = TimeSpan.FromMinutes(double.Parse(Env("GARBEBEX_SCRAPER_PORTAL_INTERVAL_MINUTES") ?? "30", CultureInfo.InvariantCulture));

        _db = (await ConnectionMultiplexer.ConnectAsync((Env("GARBEBEX_REDIS_CONNECTION") ?? "127.0.0.1:6379") + ",abortConnect=false")).GetDatabase();
        _server = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
        _server.DefaultRequestHeaders.Add("X-Garbebex-Scraper-Token", Env("GARBEBEX_SCRAPER_API_TOKEN") ?? "");

        var listener = new HttpListener();
        listener.Prefixes.Add(healthUrl);
        listener.Start();
        Console.WriteLine($"garbebex-scraper serve: health {healthUrl}health · server {serverUrl} · SUNAT {Sunat.BaseUrl}");
        await Task.WhenAll(ListenAsync(listener), Loop(SireStepAsync), Loop(RucStepAsync), PortalLoopAsync(every));
    }

    private static async Task ListenAsync(HttpListener listener)
    {
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            _ = Task.Run(async () =>
            {
                var (status, body) = (200, (object?)null);
                var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
                try
                {
                    if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/health"))
                        body = new
                        {
                            version = Version, build = typeof(ScraperService).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8],
                            running_since = RunningSince,
                            pending_jobs_count = await _db.ListLengthAsync(JobsHigh) + await _db.ListLengthAsync(JobsNormal) + await _db.ListLengthAsync(RucQuery),
                            last_job_processed_at = _lastJobAt, last_error = _lastError,
                        };
                    else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/portal-feed"))
                        body = await FeedAsync();
                    else (status, body) = (404, new { error = "not_found" });
                }
                catch (Exception ex)
                {
                    (status, body) = (500, new { error = ex.Message });
                }
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
                ctx.Response.Close();
            });
        }
    }

    private static async Task Loop(Func<Task<bool>> step)
    {
        while (true)
        {
            try
            {
                if (!await step()) await Task.Delay(200);
            }
            catch (Exception ex)
            {
                Note(ex.Message);
                await Task.Delay(1000);
            }
        }
    }

    private static async Task<bool> SireStepAsync()
    {
        var raw = await _db.ListRightPopAsync(JobsHigh);
        if (raw.IsNull) raw = await _db.ListRightPopAsync(JobsNormal);
        if (raw.IsNull) return false;
        var result = await ImportAsync(JsonNode.Parse(raw.ToString())!);
        await _db.ListLeftPushAsync(SireResults, result.ToJsonString());
        _lastJobAt = DateTimeOffset.UtcNow;
        Console.WriteLine($"sire job={result["job_id"]} libro={result["libro"]} periodo={result["periodo"]} status={result["status"]} {result["fail_reason"]}");
        return true;
    }

    private static async Task<JsonObject> ImportAsync(JsonNode job)
    {
        var empresa = (string)job["empresa_id"]!;
        var libro = (string?)job["libro"] ?? "080000";
        var periodo = (string)job["periodo"]!;
        var msg = new JsonObject
        {
            ["version"] = 1, ["job_id"] = job["job_id"]?.DeepClone(), ["empresa_id"] = empresa, ["libro"] = libro, ["periodo"] = periodo,
            ["num_ticket"] = "", ["status"] = "FAILED", ["used_fallback"] = false, ["parse_errors"] = 0, ["total_lines"] = 0,
            ["scraper_version"] = Version,
        };
        try
        {
            using var tr = await _server.GetAsync($"internal/sire/token?empresa={empresa}");
            var tb = await tr.Content.ReadAsStringAsync();
            if (!tr.IsSuccessStatusCode) return Fail(msg, $"sire_token HTTP {(int)tr.StatusCode} {tb}");
            var token = (string)JsonNode.Parse(tb)!["accessToken"]!;

            using var pr = await Sunat.SendAsync(HttpMethod.Get, $"sire/{libro}/{periodo}", token);
            if (pr.StatusCode == HttpStatusCode.Unauthorized)
            {
                (await _server.PostAsync($"internal/sire/token/invalidate?empresa={empresa}", null)).Dispose();
                return Fail(msg, "session_expired");
            }
            if (!pr.IsSuccessStatusCode) return Fail(msg, $"sunat HTTP {(int)pr.StatusCode} {await pr.Content.ReadAsStringAsync()}");
            var propuesta = JsonNode.Parse(await pr.Content.ReadAsStringAsync())!;

            var venta = libro == "140000";
            var comprobantes = new JsonArray();
            var lines = propuesta["registros"]!.AsArray();
            foreach (var line in lines)
                if (MapLine(line, periodo, venta) is { } c) comprobantes.Add(c);
            msg[venta ? "comprobantes_venta" : "comprobantes"] = comprobantes;
            msg["total_lines"] = lines.Count;
            msg["parse_errors"] = lines.Count - comprobantes.Count;
            msg["num_ticket"] = propuesta["num_ticket"]?.DeepClone();

            using var cr = await Sunat.SendAsync(HttpMethod.Get, $"sire/casillas/{periodo}", token);
            if (cr.IsSuccessStatusCode) msg["casillas"] = JsonNode.Parse(await cr.Content.ReadAsStringAsync());
            msg["status"] = "OK";
            return msg;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Fail(msg, "sunat_unavailable: " + ex.Message);
        }
    }

    // Una línea de la propuesta → ComprobanteEstandarDto / ComprobanteVentaDto; null = error de parseo.
    private static JsonObject? MapLine(JsonNode? line, string periodo, bool venta)
    {
        if (line is not JsonObject o
            || !DateOnly.TryParseExact(Str(o, "fecha_emision"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            return null;
        var c = new JsonObject { ["periodo"] = periodo, ["fecha_emision"] = new DateTimeOffset(fecha.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) };
        foreach (var f in venta ? RvieText : RceText)
        {
            var v = Str(o, f);
            if (string.IsNullOrWhiteSpace(v) && (venta ? RvieRequired : RceRequired).Contains(f)) return null;
            c[f] = v;
        }
        foreach (var f in venta ? RvieAmounts : RceAmounts)
        {
            var v = Str(o, f);
            if (v is null) continue;
            if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _)) return null;
            c[f] = v;
        }
        c["raw_line"] = o.ToJsonString();
        return c;
    }

    private static async Task<bool> RucStepAsync()
    {
        var raw = await _db.ListRightPopAsync(RucQuery);
        if (raw.IsNull) return false;
        var ruc = (string?)JsonNode.Parse(raw.ToString())?["ruc"] ?? "";
        JsonNode? info = null;
        string? error = null;
        if (ruc.Length != 11 || !ruc.All(char.IsAsciiDigit)) error = "invalid_ruc";
        else
        {
            try
            {
                using var r = await Sunat.SendAsync(HttpMethod.Get, $"ruc/{ruc}", null);
                if (r.StatusCode == HttpStatusCode.NotFound) error = "ruc_not_found";
                else if (!r.IsSuccessStatusCode) error = "sunat_unavailable";
                else info = JsonNode.Parse(await r.Content.ReadAsStringAsync());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                error = "sunat_unavailable";
                Note(ex.Message);
            }
        }
        await _db.ListLeftPushAsync($"garbebex:sunat:ruc:results:{ruc}", new JsonObject { ["ruc"] = ruc, ["info"] = info, ["error"] = error }.ToJsonString());
        _lastJobAt = DateTimeOffset.UtcNow;
        return true;
    }

    private static async Task PortalLoopAsync(TimeSpan every)
    {
        while (true)
        {
            try { await FeedAsync(); }
            catch (Exception ex) { Note("portal feed: " + ex.Message); }
            await Task.Delay(every);
        }
    }

    private static async Task<List<object>> FeedAsync()
    {
        await FeedGate.WaitAsync();
        try
        {
            using var ar = await _server.GetAsync("internal/empresas/active-with-sol");
            var ab = await ar.Content.ReadAsStringAsync();
            if (!ar.IsSuccessStatusCode) throw new HttpRequestException($"active-with-sol HTTP {(int)ar.StatusCode} {ab}");
            var report = new List<object>();
            foreach (var empresa in JsonNode.Parse(ab)!["empresas"]!.AsArray().Select(e => (string)e!).Distinct())
            foreach (var (operation, path, upsert) in Feeds)
                report.Add(new { empresa, operation, result = await FeedOneAsync(empresa, operation, path, upsert) });
            _lastJobAt = DateTimeOffset.UtcNow;
            return report;
        }
        finally
        {
            FeedGate.Release();
        }
    }

    private static async Task<JsonNode?> FeedOneAsync(string empresa, string operation, string path, string upsert)
    {
        using var cr = await _server.GetAsync($"internal/empresas/{empresa}/portal-credentials?operation={operation}");
        var cb = await cr.Content.ReadAsStringAsync();
        if (!cr.IsSuccessStatusCode) return Note($"portal-credentials {operation} HTTP {(int)cr.StatusCode} {cb}");
        var cred = JsonNode.Parse(cb)!;
        var (exit, session, _) = await Sunat.LoginAsync((string)cred["ruc"]!, (string)cred["usuario"]!, (string)cred["clave_sol"]!);
        if (exit != 0) return Note($"login SOL {operation} exit {exit}");

        using var lr = await Sunat.SendAsync(HttpMethod.Get, path, session);
        lr.EnsureSuccessStatusCode();
        var items = new JsonArray();
        foreach (var e in JsonNode.Parse(await lr.Content.ReadAsStringAsync())!.AsArray())
        {
            var item = new JsonObject();
            foreach (var (k, v) in e!.AsObject())
                item[string.Concat(k.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]))] = v?.DeepClone();
            item["Sha256Hex"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.ToJsonString())));
            items.Add(item);
        }
        using var ur = await _server.PostAsync(upsert, new StringContent(new JsonObject { ["EmpresaId"] = empresa, ["Items"] = items }.ToJsonString(), Encoding.UTF8, "application/json"));
        var ub = await ur.Content.ReadAsStringAsync();
        return ur.IsSuccessStatusCode ? JsonNode.Parse(ub) : Note($"{upsert} HTTP {(int)ur.StatusCode} {ub}");
    }

    private static JsonObject Fail(JsonObject msg, string reason)
    {
        msg["fail_reason"] = reason;
        Note(reason);
        return msg;
    }

    private static JsonNode Note(string error)
    {
        _lastError = error;
        Console.Error.WriteLine(error);
        return JsonValue.Create(error);
    }

    private static string? Str(JsonObject o, string field) => o[field] is JsonValue v ? v.ToString() : null;

    private static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
}
