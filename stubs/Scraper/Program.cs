// Stand-in for garbebex-scraper (issue 7), the outside program the server spawns and runs as a service. It talks to the
// SUNAT stand-in (stubs/Standins/SunatStandin.cs) over HTTP; settings are env vars shared with the server's start command.
// Spawned verbs (002 Cce/CceLoginRunner, Cce/CceSyncRunner, ClienteApi/ClienteApiBootstrapperGoSpawn): env
// GARBEBEX_SUNAT_RUC + GARBEBEX_SUNAT_USUARIO, SOL key on stdin, one JSON line on stdout, exit code as CceLoginExitCode
// (0 ok, 1 arguments missing, 2 wrong key, 3 captcha, 4 MFA, 5 data update required, 9 other, reason on stderr):
//   cce-login              SOL login -> {jwt_token, jwt_exp, jwt_audience, f5_cookies, user_agent, module_url}
//   cce-sync               + GARBEBEX_CCE_TIPOS, GARBEBEX_CCE_PERIODOS (dd/MM/yyyy:dd/MM/yyyy,...), GARBEBEX_CCE_STAGING:
//                          one ZIP per document into the staging folder -> {staging_dir, results:[{tipo, periodo, comprobantes, downloaded}]}
//   bootstrap-cliente-api  creates or reuses the company's SUNAT API client -> {client_id, client_secret, is_new_app, app_name}
//   serve                  the long-running service (ScraperService.cs)
// GARBEBEX_SUNAT_URL: SUNAT stand-in base (else GARBEBEX_SUNAT_OAUTH2_URL, else http://127.0.0.1:5100/sunat).
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Garbebex.Stubs.Scraper;

var verb = args.FirstOrDefault();
if (verb == "serve")
{
    await ScraperService.RunAsync();
    return 0;
}
if (verb is not ("cce-login" or "cce-sync" or "bootstrap-cliente-api"))
{
    Console.Error.WriteLine("uso: garbebex-scraper cce-login | cce-sync | bootstrap-cliente-api | serve");
    return 1;
}

var ruc = Environment.GetEnvironmentVariable("GARBEBEX_SUNAT_RUC");
var usuario = Environment.GetEnvironmentVariable("GARBEBEX_SUNAT_USUARIO");
var clave = Console.In.ReadToEnd().TrimEnd('\r', '\n');
var staging = Environment.GetEnvironmentVariable("GARBEBEX_CCE_STAGING");
var tipos = (Environment.GetEnvironmentVariable("GARBEBEX_CCE_TIPOS") ?? "11").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var periodos = (Environment.GetEnvironmentVariable("GARBEBEX_CCE_PERIODOS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(p => p.Split(':') is [var a, var b]
        && DateOnly.TryParseExact(a, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var desde)
        && DateOnly.TryParseExact(b, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hasta)
        ? (desde, hasta, p) : ((DateOnly, DateOnly, string)?)null).ToList();
if (string.IsNullOrEmpty(ruc) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(clave)
    || verb == "cce-sync" && (string.IsNullOrEmpty(staging) || periodos.Count == 0 || periodos.Any(p => p is null)))
{
    Console.Error.WriteLine("faltan GARBEBEX_SUNAT_RUC, GARBEBEX_SUNAT_USUARIO, la clave SOL en stdin o (cce-sync) GARBEBEX_CCE_STAGING/GARBEBEX_CCE_PERIODOS válidos");
    return 1;
}

try
{
    var (exit, session, exp) = await Sunat.LoginAsync(ruc, usuario, clave);
    if (exit != 0) return exit;

    object output;
    if (verb == "cce-login")
    {
        output = new
        {
            jwt_token = session, jwt_exp = exp, jwt_audience = new[] { "cce" }, f5_cookies = Array.Empty<object>(),
            user_agent = Sunat.UserAgent, module_url = Sunat.BaseUrl + "cce",
        };
    }
    else if (verb == "bootstrap-cliente-api")
    {
        using var r = await Sunat.SendAsync(HttpMethod.Post, "clientes-api", session);
        r.EnsureSuccessStatusCode();
        output = await r.Content.ReadFromJsonAsync<JsonElement>();
    }
    else
    {
        Directory.CreateDirectory(staging!);
        var results = new List<object>();
        foreach (var tipo in tipos)
        foreach (var (desde, hasta, raw) in periodos.Select(p => p!.Value))
        {
            using var lr = await Sunat.SendAsync(HttpMethod.Get, $"cce/{tipo}?desde={desde:yyyy-MM-dd}&hasta={hasta:yyyy-MM-dd}", session);
            lr.EnsureSuccessStatusCode();
            var nombres = (await lr.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().Select(d => d.GetProperty("nombre").GetString()!).ToList();
            var downloaded = 0;
            foreach (var nombre in nombres)
            {
                using var zr = await Sunat.SendAsync(HttpMethod.Get, $"cce/{tipo}/{Uri.EscapeDataString(nombre)}", session);
                zr.EnsureSuccessStatusCode();
                await File.WriteAllBytesAsync(Path.Combine(staging!, nombre + ".zip"), await zr.Content.ReadAsByteArrayAsync());
                downloaded++;
            }
            results.Add(new { tipo, periodo = raw, comprobantes = nombres, downloaded });
        }
        output = new { staging_dir = staging, results };
    }
    Console.WriteLine(JsonSerializer.Serialize(output));
    return 0;
}
catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or KeyNotFoundException)
{
    Console.Error.WriteLine($"{verb}: {ex.Message}");
    return 9;
}
