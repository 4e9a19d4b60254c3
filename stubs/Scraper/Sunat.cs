// SUNAT stand-in client of the scraper stand-in (see Program.cs): base URL GARBEBEX_SUNAT_URL, SOL login, bearer calls.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Garbebex.Stubs.Scraper;

internal static class Sunat
{
    public const string UserAgent = "garbebex-scraper-standin/1.0";

    public static readonly string BaseUrl = (Environment.GetEnvironmentVariable("GARBEBEX_SUNAT_URL") is { Length: > 0 } u ? u
        : Environment.GetEnvironmentVariable("GARBEBEX_SUNAT_OAUTH2_URL") is { Length: > 0 } o ? o
        : "http://127.0.0.1:5100/sunat").TrimEnd('/') + "/";

    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Login SOL: (0, sesión, vencimiento unix) o el exit code del rechazo.</summary>
    public static async Task<(int Exit, string? Token, long Exp)> LoginAsync(string ruc, string usuario, string clave)
    {
        using var r = await Http.PostAsJsonAsync("sol/login", new { ruc, usuario, clave });
        var body = await r.Content.ReadAsStringAsync();
        if (r.IsSuccessStatusCode)
        {
            var root = JsonDocument.Parse(body).RootElement;
            return (0, root.GetProperty("token").GetString(), root.GetProperty("expires_at").GetInt64());
        }
        var exit = r.StatusCode switch
        {
            HttpStatusCode.Unauthorized => 2,
            HttpStatusCode.Forbidden => JsonDocument.Parse(body).RootElement.GetProperty("challenge").GetString() switch
            {
                "captcha" => 3, "mfa" => 4, "data_update" => 5, _ => 9,
            },
            _ => 9,
        };
        Console.Error.WriteLine($"login SOL rechazado: HTTP {(int)r.StatusCode} {body}");
        return (exit, null, 0);
    }

    public static Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? bearer)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        if (bearer is not null) req.Headers.Authorization = new("Bearer", bearer);
        return Http.SendAsync(req);
    }
}
