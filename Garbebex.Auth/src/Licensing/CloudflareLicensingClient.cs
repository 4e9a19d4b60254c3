/*
 * Requests, renews and checks license tokens from a remote licensing service over HTTP.
 * IssueAsync, EnrollAsync and RenewAsync each build a snake_case JSON body and hand it to
 * PostWithRetryAsync. That method posts the body and retries network failures, timeouts and
 * non-success, non-4xx responses with exponential backoff. It then passes the returned token
 * through ValidateLocally before giving it back. ValidateLocally checks issuer, audience,
 * lifetime, RS256 algorithm and signature against the RSA key from the injected provider, and
 * MapClaimsToLicense turns the accepted claims into a LicenseJwt.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garbebex.Auth.Enrollment;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Garbebex.Auth.Licensing;

/// <summary>
/// Implementación de <see cref="ILicensingClient"/> que habla contra el Cloudflare
/// Worker. Retry policy con backoff exponencial para fallos transient (network,
/// 5xx). Valida JWT localmente con la clave pública embebida.
/// </summary>
public sealed class CloudflareLicensingClient : ILicensingClient
{
    /// <summary>
    /// Sends every request; the base address is not taken from here but built per call from the
    /// WorkerUrl option.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies issuer, audience, clock skew, retry count and worker URL; Value is read once in the
    /// constructor, so all calls share that snapshot.
    /// </summary>
    private readonly GarbebexLicensingOptions _options;
    private readonly ILicensingPublicKeyProvider _publicKey;
    /// <summary>
    /// Used only for the enrollment timestamp, while MapClaimsToLicense reads the system clock
    /// directly.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<CloudflareLicensingClient> _logger;

    /// <summary>
    /// All five dependencies are required, and a null one throws ArgumentNullException before any
    /// request can be made.
    /// </summary>
    public CloudflareLicensingClient(
        HttpClient http,
        IOptions<GarbebexLicensingOptions> options,
        ILicensingPublicKeyProvider publicKey,
        TimeProvider time,
        ILogger<CloudflareLicensingClient> logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Always asks for the FREE plan, whatever the owner token holds.
    /// </summary>
    public Task<LicenseJwt> IssueAsync(string machineId, string ownerJwt, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerJwt);

        var body = new IssueRequest(MachineId: machineId, OwnerJwt: ownerJwt, PlanRequested: "FREE");
        return PostWithRetryAsync<IssueRequest>("/licensing/issue", body, cancellationToken);
    }

    /// <summary>
    /// Enrollment sin sesión (Plan v3.1 / CS-H001). Empaqueta física + device key
    /// para que el Worker emita JWT FREE Sprint 1 sin requerir OIDC.
    ///
    /// Payload signed: <c>{machine_id}.{iat}</c> UTF-8. La firma PKCS#1 v1.5 sobre
    /// SHA-256 protege contra paste replay (atacante captura paquete y lo reusa).
    /// NO es anti-VM ni cryptographic attestation — operator con admin local puede
    /// generar pares nuevos. Esa protección es responsabilidad de Sprint 2.
    /// </summary>
    public Task<LicenseJwt> EnrollAsync(string machineId, IDeviceKey deviceKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentNullException.ThrowIfNull(deviceKey);

        // Unix seconds from the injected clock, so tests can fix the value that is both sent and
        // signed.
        var iat = _time.GetUtcNow().ToUnixTimeSeconds();
        // The public key goes out as standard Base64 of the SubjectPublicKeyInfo bytes, while the
        // signature below uses Base64url; the two encodings differ in alphabet and padding.
        var pubKeyB64 = Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo());

        // The signed text must match what the server rebuilds from the same two fields; for
        // machine "M1" at iat 1000 it is "M1.1000".
        var payloadBytes = Encoding.UTF8.GetBytes($"{machineId}.{iat}");
        var signature = deviceKey.SignPkcs1Sha256(payloadBytes);
        var signatureB64 = Base64UrlEncoder.Encode(signature);

        var body = new EnrollRequest(
            MachineId: machineId,
            DevicePublicKey: pubKeyB64,
            Iat: iat,
            Signature: signatureB64);

        return PostWithRetryAsync<EnrollRequest>("/enroll", body, cancellationToken);
    }

    public Task<LicenseJwt> RenewAsync(string currentJwt, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentJwt);

        var body = new RenewRequest(CurrentJwt: currentJwt);
        return PostWithRetryAsync<RenewRequest>("/licensing/renew", body, cancellationToken);
    }

    /// <summary>
    /// Known token failures come back as an Invalid result with a short reason code instead of an
    /// exception, so callers can branch on Reason.
    /// </summary>
    public LicenseValidation ValidateLocally(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return LicenseValidation.Invalid("missing_jwt");

        // A new handler per call keeps no state between validations.
        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        var validationParams = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = _options.ExpectedIssuer,
            ValidateAudience = true,
            ValidAudience = _options.ExpectedAudience,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(_options.ClockSkewSeconds),
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new RsaSecurityKey(_publicKey.Rsa),
            // Cancha alg-confusion attack — solo RS256.
            ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 }
        };

        try
        {
            var principal = handler.ValidateToken(jwt, validationParams, out var securityToken);
            // The cast holds because this handler type produces JwtSecurityToken instances.
            var jwtToken = (System.IdentityModel.Tokens.Jwt.JwtSecurityToken)securityToken;
            var license = MapClaimsToLicense(jwt, jwtToken);
            return LicenseValidation.Ok(license);
        }
        catch (SecurityTokenExpiredException)
        {
            return LicenseValidation.Invalid("expired");
        }
        catch (SecurityTokenNotYetValidException)
        {
            return LicenseValidation.Invalid("not_yet_valid");
        }
        catch (SecurityTokenInvalidIssuerException)
        {
            return LicenseValidation.Invalid("wrong_issuer");
        }
        catch (SecurityTokenInvalidAudienceException)
        {
            return LicenseValidation.Invalid("wrong_audience");
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            return LicenseValidation.Invalid("invalid_signature");
        }
        catch (SecurityTokenInvalidAlgorithmException)
        {
            return LicenseValidation.Invalid("wrong_algorithm");
        }
        catch (SecurityTokenMalformedException)
        {
            return LicenseValidation.Invalid("malformed");
        }
        catch (ArgumentException)
        {
            // Malformed input that the handler reports as an ArgumentException gets the same
            // reason as SecurityTokenMalformedException.
            return LicenseValidation.Invalid("malformed");
        }
    }

    private async Task<LicenseJwt> PostWithRetryAsync<TBody>(
        string path, TBody body, CancellationToken cancellationToken)
    {
        // Holds the cause of the latest failed attempt, only for the final error message.
        var lastError = string.Empty;
        // With RetryAttempts below 1 no request is sent and the summary exception at the end is
        // thrown at once.
        for (var attempt = 1; attempt <= _options.RetryAttempts; attempt++)
        {
            var clientError = false;
            try
            {
                // A path starting with a slash replaces any path in WorkerUrl, so only its scheme,
                // host and port are kept.
                var uri = new Uri(new Uri(_options.WorkerUrl), path);
                using var resp = await _http.PostAsJsonAsync(uri, body, cancellationToken).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    // All three endpoints are read with the same response shape; an empty body
                    // throws InvalidOperationException, which no catch below handles, so there is
                    // no retry.
                    var dto = await resp.Content.ReadFromJsonAsync<IssueResponse>(cancellationToken).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Worker devolvió body vacío.");

                    // The fresh token must pass the same issuer, audience, lifetime and signature
                    // checks as a stored one, so an unusable license is never returned.
                    var validation = ValidateLocally(dto.Jwt);
                    if (!validation.IsValid)
                    {
                        // Worker devolvió un JWT que NO valida contra la pública embebida.
                        // Esto indica un mismatch grave (key rotation no propagada o un JWT
                        // tampered en el transporte). Fail-closed sin reintentar.
                        throw new InvalidOperationException(
                            $"Worker devolvió JWT que NO valida contra clave pública embedida: " +
                            $"reason={validation.Reason}. Posible mismatch de claves o JWT tampered en transit.");
                    }

                    _logger.LogInformation(
                        "licensing_request_ok path={Path} attempt={Attempt} jti={Jti}",
                        path, attempt, validation.License!.Jti);

                    return validation.License!;
                }

                // Any non-2xx status, including 3xx, is recorded here; only 4xx leaves the loop at
                // once.
                lastError = $"HTTP {(int)resp.StatusCode}";
                // The response text feeds both the warning log and the 4xx exception message.
                var body2 = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogWarning(
                    "licensing_request_failed path={Path} attempt={Attempt} status={Status} body={Body}",
                    path, attempt, (int)resp.StatusCode, body2);

                // 4xx es error del cliente — no se beneficia de retry.
                if ((int)resp.StatusCode is >= 400 and < 500)
                {
                    // Setting this flag makes the HttpRequestException filter below false, so the
                    // 4xx exception escapes on any attempt.
                    clientError = true;
                    throw new HttpRequestException(
                        $"Worker {path} respondió {(int)resp.StatusCode}: {body2}");
                }
            }
            catch (HttpRequestException ex) when (!clientError && attempt < _options.RetryAttempts)
            {
                // On the last attempt this filter is false, so the original exception propagates
                // instead of the summary one.
                lastError = ex.Message;
                _logger.LogWarning(ex, "licensing_request_transient path={Path} attempt={Attempt}", path, attempt);
            }
            catch (TaskCanceledException ex) when (attempt < _options.RetryAttempts)
            {
                // HttpClient timeouts and caller cancellation both arrive as
                // TaskCanceledException, so a cancelled token can also land here; the Task.Delay
                // below then throws at once because it observes the same token.
                lastError = "timeout";
                _logger.LogWarning(ex, "licensing_request_timeout path={Path} attempt={Attempt}", path, attempt);
            }

            // Exponential backoff: 1s, 2s, 4s, ...
            if (attempt < _options.RetryAttempts)
            {
                // The delay doubles per attempt: attempt 1 waits 1 s, attempt 2 waits 2 s, attempt
                // 3 waits 4 s, so RetryAttempts = 3 waits 1 s + 2 s = 3 s in total.
                var delaySeconds = Math.Pow(2, attempt - 1);
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached when the final attempt got a non-success, non-4xx status such as 503, or when no
        // attempt ran at all.
        throw new HttpRequestException(
            $"Worker {path} falló tras {_options.RetryAttempts} intentos. Último error: {lastError}");
    }

    /// <summary>
    /// Missing or mistyped claims fall back to defaults instead of failing, since the token has
    /// already passed validation.
    /// </summary>
    private static LicenseJwt MapClaimsToLicense(string rawJwt, System.IdentityModel.Tokens.Jwt.JwtSecurityToken token)
    {
        // A plan claim that is absent or not a string yields FREE.
        var planClaim = token.Payload.TryGetValue("plan", out var p) ? p as string : null;
        var plan = planClaim ?? "FREE";

        var jti = token.Id ?? string.Empty;
        // A token with no iat has IssuedAt equal to DateTime.MinValue, so the current time is used
        // in its place.
        var issuedAt = token.IssuedAt == DateTime.MinValue
            ? DateTimeOffset.UtcNow
            : new DateTimeOffset(token.IssuedAt, TimeSpan.Zero);
        var expiresAt = new DateTimeOffset(token.ValidTo, TimeSpan.Zero);

        // Only a JsonElement array is read; null entries become empty strings and are dropped by
        // the filter.
        var features = token.Payload.TryGetValue("features", out var f) && f is JsonElement fe
            && fe.ValueKind == JsonValueKind.Array
            ? fe.EnumerateArray().Select(x => x.GetString() ?? string.Empty).Where(s => !string.IsNullOrEmpty(s)).ToList()
            : new List<string>();

        // A missing or non-integer max_empresas value gives 1.
        var maxEmpresas = token.Payload.TryGetValue("max_empresas", out var me) && me is JsonElement mee
            && mee.TryGetInt32(out var mev) ? mev : 1;

        return new LicenseJwt(rawJwt, plan, jti, issuedAt, expiresAt, features, maxEmpresas);
    }

    /// <summary>
    /// JsonPropertyName fixes the snake_case field names that the server expects.
    /// </summary>
    private sealed record IssueRequest(
        [property: JsonPropertyName("machine_id")] string MachineId,
        [property: JsonPropertyName("owner_jwt")] string OwnerJwt,
        [property: JsonPropertyName("plan_requested")] string PlanRequested);

    private sealed record RenewRequest(
        [property: JsonPropertyName("current_jwt")] string CurrentJwt);

    private sealed record EnrollRequest(
        [property: JsonPropertyName("machine_id")] string MachineId,
        [property: JsonPropertyName("device_public_key")] string DevicePublicKey,
        [property: JsonPropertyName("iat")] long Iat,
        [property: JsonPropertyName("signature")] string Signature);

    /// <summary>
    /// Shared by issue, enroll and renew, since each one answers with a token.
    /// </summary>
    private sealed record IssueResponse(
        [property: JsonPropertyName("jwt")] string Jwt,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
        [property: JsonPropertyName("plan")] string Plan);
}
