/*
 * Checks an RS256-signed JWT against the licensing RSA public key, the configured issuer, an
 * audience built from the machine id, and its lifetime. It then checks the provider, machine id,
 * nonce, state, email verification, email and google_sub claims from the payload. Validate returns
 * Ok with the extracted claims only when every check passes. Otherwise it returns Invalid with a
 * short reason code from the first check that failed.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Garbebex.Auth.Licensing;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Garbebex.Auth.OAuth;

public sealed class GarbebexOauthTokenValidator
{
    private readonly ILicensingPublicKeyProvider _publicKey;
    private readonly IOptions<GarbebexOauthOptions> _options;
    private readonly TimeProvider _time;

    public GarbebexOauthTokenValidator(
        ILicensingPublicKeyProvider publicKey,
        IOptions<GarbebexOauthOptions> options,
        TimeProvider time)
    {
        // Null dependencies fail here at construction, so Validate can use the fields without
        // checks.
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public GarbebexOauthValidation Validate(
        string token,
        string expectedNonce,
        string expectedState,
        string expectedMachineId)
    {
        // A null, empty or whitespace token is rejected before any key or handler work is done.
        if (string.IsNullOrWhiteSpace(token))
        {
            return GarbebexOauthValidation.Invalid("missing_token");
        }

        var opts = _options.Value;
        var handler = new JwtSecurityTokenHandler();
        // The audience is derived from the caller's machine id, so for "abc" the token must name
        // "abc.client.example". ClockSkewSeconds of 30 lets lifetime checks accept a token up to
        // 30 seconds past expiry. Only RS256 is accepted as the algorithm.
        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = opts.ExpectedIssuer,
            ValidateAudience = true,
            ValidAudience = expectedMachineId + ".client.example",
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(opts.ClockSkewSeconds),
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new RsaSecurityKey(_publicKey.Rsa),
            ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 }
        };

        JwtSecurityToken jwt;
        // Each listed library exception becomes one reason code. Exceptions of any other type are
        // not caught here and reach the caller.
        try
        {
            handler.ValidateToken(token, validationParameters, out var validatedToken);
            // JwtSecurityTokenHandler yields a JwtSecurityToken, and the cast gives access to the
            // raw payload claims below.
            jwt = (JwtSecurityToken)validatedToken;
        }
        catch (SecurityTokenExpiredException)
        {
            return GarbebexOauthValidation.Invalid("expired");
        }
        catch (SecurityTokenNotYetValidException)
        {
            return GarbebexOauthValidation.Invalid("not_yet_valid");
        }
        catch (SecurityTokenNoExpirationException)
        {
            return GarbebexOauthValidation.Invalid("invalid_lifetime");
        }
        catch (SecurityTokenInvalidLifetimeException)
        {
            return GarbebexOauthValidation.Invalid("invalid_lifetime");
        }
        catch (SecurityTokenInvalidIssuerException)
        {
            return GarbebexOauthValidation.Invalid("wrong_issuer");
        }
        catch (SecurityTokenInvalidAudienceException)
        {
            return GarbebexOauthValidation.Invalid("wrong_audience");
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            return GarbebexOauthValidation.Invalid("invalid_signature");
        }
        catch (SecurityTokenInvalidAlgorithmException)
        {
            return GarbebexOauthValidation.Invalid("wrong_algorithm");
        }
        catch (SecurityTokenMalformedException)
        {
            return GarbebexOauthValidation.Invalid("malformed");
        }
        catch (ArgumentException)
        {
            // Any other argument error raised during validation is reported with the same
            // malformed code.
            return GarbebexOauthValidation.Invalid("malformed");
        }

        var payload = jwt.Payload;
        // Claims are read as strings, so a missing or non-string value becomes null and fails the
        // comparison. The provider must equal "google" exactly, since string equality is ordinal
        // and case-sensitive.
        var provider = payload.TryGetValue("provider", out var providerClaim) ? providerClaim as string : null;
        if (provider != "google")
        {
            return GarbebexOauthValidation.Invalid("wrong_provider");
        }

        var machineId = payload.TryGetValue("machine_id", out var machineClaim) ? machineClaim as string : null;
        // This compares the machine_id claim itself, in addition to the audience check, and it
        // must match the expected id exactly.
        if (machineId != expectedMachineId)
        {
            return GarbebexOauthValidation.Invalid("machine_id_mismatch");
        }

        // The nonce and state must equal what the caller expected for this flow, character for
        // character.
        var nonce = payload.TryGetValue("nonce", out var nonceClaim) ? nonceClaim as string : null;
        if (nonce != expectedNonce)
        {
            return GarbebexOauthValidation.Invalid("nonce_mismatch");
        }

        var state = payload.TryGetValue("state", out var stateClaim) ? stateClaim as string : null;
        if (state != expectedState)
        {
            return GarbebexOauthValidation.Invalid("state_mismatch");
        }

        var emailVerified = ExtractBool(payload, "email_verified");
        // A missing or unreadable email_verified claim counts as not verified, because
        // GetValueOrDefault turns null into false.
        if (!emailVerified.GetValueOrDefault())
        {
            return GarbebexOauthValidation.Invalid("email_not_verified");
        }

        var email = payload.TryGetValue("email", out var emailClaim) ? emailClaim as string : null;
        if (string.IsNullOrWhiteSpace(email))
        {
            return GarbebexOauthValidation.Invalid("missing_email");
        }

        var googleSub = payload.TryGetValue("google_sub", out var subClaim) ? subClaim as string : null;
        if (string.IsNullOrWhiteSpace(googleSub))
        {
            return GarbebexOauthValidation.Invalid("missing_google_sub");
        }

        // The name and picture claims are optional and may be null in the returned claims.
        var displayName = payload.TryGetValue("name", out var nameClaim) ? nameClaim as string : null;
        var avatarUrl = payload.TryGetValue("picture", out var picClaim) ? picClaim as string : null;

        // EmailVerified is hard-coded to true because the check above has already rejected every
        // other case.
        var claims = new GarbebexOauthClaims(
            provider,
            googleSub,
            email,
            EmailVerified: true,
            displayName,
            avatarUrl,
            nonce,
            state,
            machineId);
        return GarbebexOauthValidation.Ok(claims);
    }

    /// <summary>
    /// Accepts a JSON bool, a string that bool.TryParse reads (case-insensitive, for example
    /// "True"), or a JsonElement holding true or false. Anything else, such as the number 1 or
    /// "yes", returns null, as does a missing key.
    /// </summary>
    private static bool? ExtractBool(JwtPayload payload, string key)
    {
        if (!payload.TryGetValue(key, out var raw))
        {
            return null;
        }

        return raw switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.True } => true,
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.False } => false,
            _ => null
        };
    }
}
