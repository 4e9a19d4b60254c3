// Stand-in for the Google sign-in OAuth broker that 005 Endpoints/OAuthEndpoints.cs redirects to
// (GARBEBEX_OAUTH_BROKER_URL = {base}/oauth-broker): GET /auth/oauth/google/initiate?machine_id&state&nonce&return_url.
// It signs the user in as Standins:OAuthEmail and redirects back to return_url with a token carrying the request's
// state and nonce. It has no licensing private key (none exists), so it signs with a throwaway RSA key of its own and
// the server's GarbebexOauthTokenValidator refuses the token.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Buffers.Text;

namespace Garbebex.Stubs.Standins;

internal static class OAuthBrokerStandin
{
    private static readonly RSA ThrowawayKey = RSA.Create(2048);

    public static void MapOAuthBroker(this WebApplication app)
    {
        var email = app.Configuration["Standins:OAuthEmail"] ?? "tester@example.com";
        app.MapGet("/oauth-broker/auth/oauth/google/initiate",
            (string? machine_id, string? state, string? nonce, string? return_url) =>
        {
            if (string.IsNullOrEmpty(machine_id) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(nonce)
                || !Uri.TryCreate(return_url, UriKind.Absolute, out _))
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = SignRs256(new Dictionary<string, object>
            {
                ["iss"] = "worker.licensing-service.example",
                ["aud"] = machine_id + ".client.example",
                ["iat"] = now, ["nbf"] = now, ["exp"] = now + 300,
                ["jti"] = Guid.NewGuid().ToString("N"),
                ["provider"] = "google",
                ["google_sub"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email)))[..21].ToLowerInvariant(),
                ["email"] = email,
                ["email_verified"] = true,
                ["machine_id"] = machine_id,
                ["state"] = state,
                ["nonce"] = nonce,
            });
            var sep = return_url!.Contains('?') ? '&' : '?';
            return Results.Redirect($"{return_url}{sep}state={Uri.EscapeDataString(state)}&garbebex_oauth_token={Uri.EscapeDataString(token)}");
        });
    }

    private static string SignRs256(Dictionary<string, object> claims)
    {
        var signingInput = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }))
            + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = ThrowawayKey.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }
}
