// Stand-in for SUNAT (issue 7), under /sunat, working on the data folder Standins:SunatDataDir (default stubs/sunat-data,
// layout in its README.md). What calls it:
//   POST /sunat/v1/clientessol/{clientId}/oauth2/token/  password grant of 002 Sire/SunatOAuth2Client
//        (GARBEBEX_SUNAT_OAUTH2_URL = {base}/sunat); only apps made by /clientes-api; 401 = wrong client or SOL key.
//   the scraper stand-in (stubs/Scraper, GARBEBEX_SUNAT_URL = {base}/sunat):
//   POST /sunat/sol/login {ruc,usuario,clave} -> SOL portal session (401 wrong key; 403 {challenge} captcha|mfa|data_update)
//   POST /sunat/clientes-api            (session) creates or reuses the RUC's API client app (kept in clientes-api.json)
//   GET  /sunat/sire/{libro}/{periodo}  (OAuth2 token) RCE 080000 / RVIE 140000 proposal lines of sire/{ruc}/{periodo}.json
//   GET  /sunat/sire/casillas/{periodo} (OAuth2 token) the period's casillas report, 404 if none
//   GET  /sunat/ruc/{ruc}               RUC register entry from ruc.json, 404 ruc_not_found
//   GET  /sunat/cce/{tipo}?desde&hasta  (session) documents of cce/{ruc}/{tipo}/*.xml issued in [desde, hasta]
//   GET  /sunat/cce/{tipo}/{nombre}     (session) ZIP with the XML signed (XMLDSig enveloped) by ca/signer.pem
//   GET  /sunat/buzon · /sunat/sunafil  (session) buzon/{ruc}.json · sunafil/{ruc}.json
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Garbebex.Stubs.Standins;

internal static class SunatStandin
{
    private sealed record Session(string Ruc, string Usuario, DateTimeOffset Exp);
    private sealed record Login(string? Ruc, string? Usuario, string? Clave);
    private sealed record ClienteApi(Guid ClientId, string ClientSecret, string AppName);

    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(1);
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();
    private static readonly ConcurrentDictionary<string, Session> SireTokens = new();
    private static readonly object StateLock = new();
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string ExtNs = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private static long _ticket;

    public static void MapSunat(this WebApplication app)
    {
        var dir = Path.GetFullPath(app.Configuration["Standins:SunatDataDir"]
            ?? Path.Combine(app.Environment.ContentRootPath, "..", "sunat-data"));
        var signer = new Lazy<X509Certificate2>(() =>
            X509Certificate2.CreateFromPemFile(Path.Combine(dir, "ca", "signer.pem"), Path.Combine(dir, "ca", "signer.key")));
        var statePath = Path.Combine(dir, "clientes-api.json");
        var g = app.MapGroup("/sunat");

        g.MapPost("/sol/login", (Login l) =>
        {
            var acct = Account(dir, l.Ruc, l.Usuario);
            if (acct is null || acct.Value.GetProperty("clave").GetString() != l.Clave)
                return Results.Json(new { error = "clave_incorrecta" }, statusCode: 401);
            if (acct.Value.TryGetProperty("challenge", out var ch) && ch.ValueKind == JsonValueKind.String)
                return Results.Json(new { challenge = ch.GetString() }, statusCode: 403);
            var exp = DateTimeOffset.UtcNow + TokenLife;
            var token = NewToken();
            Sessions[token] = new Session(l.Ruc!, l.Usuario!, exp);
            return Results.Json(new { token, expires_at = exp.ToUnixTimeSeconds() });
        });

        g.MapPost("/clientes-api", (HttpContext ctx) =>
        {
            if (Bearer(ctx, Sessions) is not { } s) return Results.Json(new { error = "no_session" }, statusCode: 401);
            lock (StateLock)
            {
                var apps = ReadApps(statePath);
                var isNew = !apps.TryGetValue(s.Ruc, out var api);
                if (isNew)
                {
                    api = new ClienteApi(Guid.NewGuid(), NewToken(), $"GARBEBEX-{s.Ruc}");
                    apps[s.Ruc] = api;
                    File.WriteAllText(statePath, JsonSerializer.Serialize(apps));
                }
                return Results.Json(new { client_id = api!.ClientId, client_secret = api.ClientSecret, is_new_app = isNew, app_name = api.AppName });
            }
        });

        g.MapPost("/v1/clientessol/{clientId:guid}/oauth2/token/", async (Guid clientId, HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (form["grant_type"] != "password") return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            KeyValuePair<string, ClienteApi> app1;
            lock (StateLock) app1 = ReadApps(statePath).FirstOrDefault(a => a.Value.ClientId == clientId);
            if (app1.Value is null || app1.Value.ClientSecret != form["client_secret"])
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var ruc = app1.Key;
            var username = form["username"].ToString();
            var usuario = username.StartsWith(ruc, StringComparison.Ordinal) ? username[ruc.Length..] : null;
            var acct = Account(dir, ruc, usuario);
            if (acct is null || acct.Value.GetProperty("clave").GetString() != form["password"])
                return Results.Json(new { error = "invalid_grant", error_description = "usuario o clave SOL incorrectos" }, statusCode: 401);
            var token = NewToken();
            SireTokens[token] = new Session(ruc, usuario!, DateTimeOffset.UtcNow + TokenLife);
            return Results.Json(new { access_token = token, token_type = "JWT", expires_in = (int)TokenLife.TotalSeconds });
        });

        g.MapGet("/sire/casillas/{periodo}", (string periodo, HttpContext ctx) =>
        {
            if (Bearer(ctx, SireTokens) is not { } s) return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            return ReadJson(dir, "sire", s.Ruc, Path.GetFileName(periodo) + ".json") is { } f && f.TryGetProperty("casillas", out var c)
                ? Results.Json(c) : Results.Json(new { error = "sin_casillas" }, statusCode: 404);
        });

        g.MapGet("/sire/{libro}/{periodo}", (string libro, string periodo, HttpContext ctx) =>
        {
            if (Bearer(ctx, SireTokens) is not { } s) return Results.Json(new { error = "invalid_token" }, statusCode: 401);
            var section = libro switch { "080000" => "rce", "140000" => "rvie", _ => null };
            if (section is null) return Results.Json(new { error = "libro_no_soportado" }, statusCode: 400);
            var f = ReadJson(dir, "sire", s.Ruc, Path.GetFileName(periodo) + ".json");
            var registros = f is { } v && v.TryGetProperty(section, out var r) ? r : JsonSerializer.SerializeToElement(Array.Empty<object>());
            return Results.Json(new { num_ticket = $"{periodo}{Interlocked.Increment(ref _ticket):D8}", registros });
        });

        g.MapGet("/ruc/{ruc}", (string ruc) =>
            ReadJson(dir, "ruc.json")?.EnumerateArray().FirstOrDefault(e => e.GetProperty("ruc").GetString() == ruc) is { ValueKind: JsonValueKind.Object } e
                ? Results.Json(e) : Results.Json(new { error = "ruc_not_found" }, statusCode: 404));

        g.MapGet("/cce/{tipo}", (string tipo, DateOnly desde, DateOnly hasta, HttpContext ctx) =>
        {
            if (Bearer(ctx, Sessions) is not { } s) return Results.Json(new { error = "no_session" }, statusCode: 401);
            var folder = Path.Combine(dir, "cce", s.Ruc, Path.GetFileName(tipo));
            var docs = !Directory.Exists(folder) ? [] : Directory.EnumerateFiles(folder, "*.xml").Order()
                .Select(p => new { nombre = Path.GetFileNameWithoutExtension(p), fecha_emision = DateOnly.Parse(XDocument.Load(p).Root!.Element(Cbc + "IssueDate")!.Value) })
                .Where(d => d.fecha_emision >= desde && d.fecha_emision <= hasta).ToList();
            return Results.Json(docs);
        });

        g.MapGet("/cce/{tipo}/{nombre}", (string tipo, string nombre, HttpContext ctx) =>
        {
            if (Bearer(ctx, Sessions) is not { } s) return Results.Json(new { error = "no_session" }, statusCode: 401);
            var path = Path.Combine(dir, "cce", s.Ruc, Path.GetFileName(tipo), Path.GetFileName(nombre) + ".xml");
            if (!File.Exists(path)) return Results.Json(new { error = "no_encontrado" }, statusCode: 404);
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            using (var entry = zip.CreateEntry(Path.GetFileName(path)).Open())
                entry.Write(Sign(File.ReadAllBytes(path), signer.Value));
            return Results.File(ms.ToArray(), "application/zip", Path.GetFileName(nombre) + ".zip");
        });

        g.MapGet("/buzon", (HttpContext ctx) => PortalList(ctx, dir, "buzon"));
        g.MapGet("/sunafil", (HttpContext ctx) => PortalList(ctx, dir, "sunafil"));
    }

    private static IResult PortalList(HttpContext ctx, string dir, string folder) =>
        Bearer(ctx, Sessions) is not { } s
            ? Results.Json(new { error = "no_session" }, statusCode: 401)
            : Results.Json(ReadJson(dir, folder, s.Ruc + ".json") ?? JsonSerializer.SerializeToElement(Array.Empty<object>()));

    // Firma enveloped RSA-SHA256 con el certificado en KeyInfo, dentro de ext:ExtensionContent como en los CPE SUNAT.
    private static byte[] Sign(byte[] xml, X509Certificate2 cert)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using (var ms = new MemoryStream(xml)) doc.Load(ms);
        using var key = cert.GetRSAPrivateKey()!;
        var signed = new SignedXml(doc) { SigningKey = key };
        signed.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
        signed.ComputeSignature();
        var host = doc.GetElementsByTagName("ExtensionContent", ExtNs).OfType<XmlElement>().FirstOrDefault() ?? doc.DocumentElement!;
        host.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return Encoding.UTF8.GetBytes(doc.OuterXml);
    }

    private static JsonElement? Account(string dir, string? ruc, string? usuario) =>
        ReadJson(dir, "accounts.json")?.EnumerateArray().FirstOrDefault(a =>
            a.GetProperty("ruc").GetString() == ruc
            && string.Equals(a.GetProperty("usuario").GetString(), usuario, StringComparison.OrdinalIgnoreCase)) is { ValueKind: JsonValueKind.Object } a
            ? a : null;

    private static Dictionary<string, ClienteApi> ReadApps(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, ClienteApi>>(File.ReadAllText(path))! : new();

    private static JsonElement? ReadJson(string dir, params string[] parts)
    {
        var path = Path.Combine([dir, .. parts]);
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllBytes(path)).RootElement : null;
    }

    private static Session? Bearer(HttpContext ctx, ConcurrentDictionary<string, Session> store)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) && store.TryGetValue(h[7..], out var s) && s.Exp > DateTimeOffset.UtcNow ? s : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
