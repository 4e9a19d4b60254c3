using System.Text.RegularExpressions;

namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Redaccion central de secretos (BE-SV-11: jamas en logs). Usada por los
/// enrichers/policies/formatters de Serilog.
///
/// Blindaje: por nombre de propiedad sensible (password/pwd/secret/token/jwt/api_key/
/// authorization/SolKey), por patron del valor (JWT, PEM, token Cloudflare) y por
/// cadenas de conexion con Password/usuario.
/// </summary>
internal static partial class SecretScrubber
{
    internal const string Mask = "***";

    /// <summary>
    /// Names are matched by substring and case-insensitively. For example, "UserPassword" and
    /// "refreshToken" both match.
    /// </summary>
    private static readonly string[] SensitiveNameTokens =
    {
        "password", "passwd", "pwd", "secret", "token", "jwt", "apikey", "authorization", "solkey",
        "clavesol", "connectionstring", "pgpass", "privatekey", "recovery", "kek", "ownersecret"
    };

    /// <summary>
    /// Header-only JWT fragments also match, because the third segment is optional.
    /// </summary>
    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+(?:\.[A-Za-z0-9_\-]+)?")]
    private static partial Regex JwtRegex();

    [GeneratedRegex(@"cf[a-z]{2,4}_[A-Za-z0-9]{16,}")]
    private static partial Regex CloudflareTokenRegex();

    [GeneratedRegex(@"-----BEGIN[a-zA-Z0-9 ]*PRIVATE KEY-----.*?-----END[a-zA-Z0-9 ]*PRIVATE KEY-----", RegexOptions.Singleline)]
    private static partial Regex PemPrivateKeyRegex();

    /// <summary>
    /// The value is matched up to the next ';'. Only the key/value pair is replaced, so the rest of
    /// the connection string stays intact.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password|pwd|user\s*id|uid|username)\s*=\s*[^;]+")]
    private static partial Regex ConnectionSecretRegex();

    /// <summary>Indica si el nombre de propiedad corresponde a dato sensible por nombre.</summary>
    internal static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var token in SensitiveNameTokens)
        {
            // Substring matching masks some harmless names too, for example any name containing
            // "token".
            if (name.Contains(token, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Indica si el valor parece un secreto (JWT, token Cloudflare, PEM, cadena con Password=).</summary>
    internal static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return JwtRegex().IsMatch(value)
            || CloudflareTokenRegex().IsMatch(value)
            || PemPrivateKeyRegex().IsMatch(value)
            || ConnectionSecretRegex().IsMatch(value);
    }

    /// <summary>Censura inline tokens/secretos conocidos dentro de cualquier string libre.</summary>
    internal static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var scrubbed = text;
        // The order matters: PEM and token patterns are replaced before the connection-string
        // pass, which only rewrites key=value pairs.
        scrubbed = JwtRegex().Replace(scrubbed, Mask);
        scrubbed = CloudflareTokenRegex().Replace(scrubbed, Mask);
        scrubbed = PemPrivateKeyRegex().Replace(scrubbed, Mask);
        // The original key text is kept, for example "User Id=sa;" becomes "User Id=***;".
        scrubbed = ConnectionSecretRegex().Replace(scrubbed, m => $"{m.Groups[1].Value}=***");
        return scrubbed;
    }
}
