using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Garbebex.Auth.Vault.Exceptions;
using Microsoft.Extensions.Configuration;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// OAuth2 de SUNAT (grant <c>password</c>) para las APIs SIRE:
/// <c>POST {base}/v1/clientessol/{client_id}/oauth2/token/</c> con usuario <c>RUC+usuarioSol</c>,
/// clave SOL y client id/secret del cliente API de la empresa. Cualquier respuesta no-2xx (401 =
/// clave o cliente rechazados) se lanza como <see cref="SunatOAuth2Exception"/>.
/// Base URL: config <c>Garbebex:Sunat:OAuth2BaseUrl</c> o env <c>GARBEBEX_SUNAT_OAUTH2_URL</c>.
/// </summary>
public sealed class SunatOAuth2Client : ISunatOAuth2Client
{
    private const string DefaultBaseUrl = "https://api-seguridad.sunat.gob.pe";
    private const string SireScope = "https://api-sire.sunat.gob.pe";

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly TimeProvider _timeProvider;

    public SunatOAuth2Client(HttpClient http, IConfiguration cfg, TimeProvider timeProvider)
    {
        _http = http;
        _timeProvider = timeProvider;
        var configured = cfg["Garbebex:Sunat:OAuth2BaseUrl"];
        if (string.IsNullOrEmpty(configured)) configured = Environment.GetEnvironmentVariable("GARBEBEX_SUNAT_OAUTH2_URL");
        // Config wins over the environment variable, and an empty value counts as unset. The
        // trailing slash is trimmed so the path does not begin with "//".
        _baseUrl = (string.IsNullOrEmpty(configured) ? DefaultBaseUrl : configured).TrimEnd('/');
    }

    public async Task<SireToken> GetTokenAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        Guid clientId,
        string clientSecret,
        CancellationToken cancellationToken)
    {
        // The username is the RUC directly followed by usuarioSol, with no separator.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["scope"] = SireScope,
            ["client_id"] = clientId.ToString(),
            ["client_secret"] = clientSecret,
            ["username"] = ruc + usuarioSol,
            ["password"] = claveSol,
        });

        // The client id uses the Guid's default hyphenated format, the same as in the form field.
        var url = $"{_baseUrl}/v1/clientessol/{clientId}/oauth2/token/";
        using var response = await _http.PostAsync(url, form, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The response body travels in the exception for diagnosis.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new SunatOAuth2Exception((int)response.StatusCode, body);
        }

        // Taken when the response arrived, so ExpiresIn is counted from this instant.
        var obtainedAt = _timeProvider.GetUtcNow();
        TokenResponse? token;
        try
        {
            token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new SunatOAuth2Exception((int)response.StatusCode, "respuesta no JSON", ex);
        }

        // Even a 2xx answer without access_token is rejected, and the status code is kept in the
        // exception.
        if (string.IsNullOrEmpty(token?.AccessToken))
            throw new SunatOAuth2Exception((int)response.StatusCode, "respuesta sin access_token");

        return new SireToken(token.AccessToken, token.ExpiresIn, obtainedAt);
    }

    /// <summary>
    /// A missing expires_in deserializes as 0.
    /// </summary>
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}
