using System.IdentityModel.Tokens.Jwt;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Garbebex.Domain.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Garbebex.Auth.Jwt;

/// <summary>
/// Servicio JWT. Firma y valida tokens HMAC-SHA256. Lee la clave de firma
/// perezosamente desde <c>KeyFile</c> y la cachea thread-safe.
/// Ver <c>docs/design/auth-system.md</c> §5 y §4.2.
/// </summary>
public sealed class JwtService : IJwtService
{
    /// <summary>Algoritmo de firma (HS256).</summary>
    public const string Algorithm = SecurityAlgorithms.HmacSha256;

    /// <summary>Tamaño mínimo de la signing key (HS256 spec).</summary>
    public const int KeySizeBytes = 32;

    private readonly IOptionsMonitor<JwtOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<JwtService> _logger;

    private byte[]? _cachedKey;
    private readonly object _keyLock = new();
    private readonly JwtSecurityTokenHandler _handler = new();

    /// <summary>Constructor con DI.</summary>
    public JwtService(IOptionsMonitor<JwtOptions> options, TimeProvider time, ILogger<JwtService> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Sin esto, los nombres de claim se renombran al escribir el JWT
        // (ej. ClaimTypes.Role → "role" se vuelve el URI largo de .NET).
        // Queremos exactamente lo que emitimos para que el cliente JS lo lea plano.
        _handler.InboundClaimTypeMap.Clear();
        // Clearing only the inbound map would still let outbound names like "role" be rewritten
        // when writing; both maps must stay empty so Issue and Validate agree on "sub", "role" and
        // "session_id".
        _handler.OutboundClaimTypeMap.Clear();
    }

    /// <inheritdoc />
    public string Issue(Session session, User user)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(user);

        var options = _options.CurrentValue;
        var key = GetSigningKey();
        var audience = ResolveAudience(session.DeviceKind, options);
        // nbf is taken from the injected clock, the same one ValidateLifetime uses, so tests and
        // validation share one notion of now.
        var now = _time.GetUtcNow().UtcDateTime;
        // Token expiry comes from the session, not from the SessionDuration options;
        // session.ExpiresAt must already be set by the caller.
        var expires = session.ExpiresAt.UtcDateTime;

        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("email", user.Email),
            new("role", user.Role.ToString()),
            new("session_id", session.Id.ToString()),
            new("jti", Guid.NewGuid().ToString())
        };

        var credentials = new SigningCredentials(new SymmetricSecurityKey(key), Algorithm);

        var token = new JwtSecurityToken(
            issuer: options.Issuer,
            audience: audience,
            claims: claims,
            notBefore: now,
            expires: expires,
            signingCredentials: credentials);

        return _handler.WriteToken(token);
    }

    /// <inheritdoc />
    public JwtValidationResult Validate(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return JwtValidationResult.Failure("malformed");
        }

        var options = _options.CurrentValue;
        var key = GetSigningKey();

        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = options.Issuer,
            ValidateAudience = true,
            ValidAudiences = new[] { options.AudienceDesktop, options.AudienceMobile, options.AudienceWeb },
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(key),
            ValidateLifetime = true,

            // La lifetime validation propia (reloj inyectable) reemplaza la del framework.
            // Ver ValidateLifetime abajo.
            LifetimeValidator = (notBefore, expires, _, validationParameters) =>
                ValidateLifetime(notBefore, expires, validationParameters, _time),

            ClockSkew = TimeSpan.FromSeconds(30),
            RequireExpirationTime = true,
            RequireSignedTokens = true,

            // El framework no debe sobreescribir claim names (`sub`, `role`).
            NameClaimType = "sub",
            RoleClaimType = "role"
        };

        try
        {
            // ValidateToken lanza SecurityTokenValidationException (y derivadas) cuando
            // la validación falla. Usamos el overload out ClaimsPrincipal y el
            // SecurityToken de salida para mapear a un reason específico.
            var principal = _handler.ValidateToken(token, validationParameters, out var securityToken);

            var sessionIdClaim = GetGuidClaim(principal, "session_id");
            var userIdClaim = GetGuidClaim(principal, "sub");

            // Both claims must parse as Guids; a token signed with the right key but lacking
            // either is rejected even though signature and lifetime passed.
            if (sessionIdClaim is null || userIdClaim is null)
            {
                return JwtValidationResult.Failure("missing_session_id");
            }

            // Audiences del JwtSecurityToken concreto, no de SecurityToken genérico.
            var audience = (securityToken as JwtSecurityToken)?.Audiences.FirstOrDefault();

            return JwtValidationResult.Success(principal, sessionIdClaim.Value, userIdClaim.Value, audience ?? string.Empty);
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            return JwtValidationResult.Failure("invalid_signature");
        }
        catch (SecurityTokenExpiredException)
        {
            return JwtValidationResult.Failure("expired");
        }
        catch (SecurityTokenNotYetValidException)
        {
            return JwtValidationResult.Failure("not_yet_valid");
        }
        catch (SecurityTokenInvalidIssuerException)
        {
            return JwtValidationResult.Failure("wrong_issuer");
        }
        catch (SecurityTokenInvalidAudienceException)
        {
            return JwtValidationResult.Failure("wrong_audience");
        }
        catch (SecurityTokenMalformedException)
        {
            return JwtValidationResult.Failure("malformed");
        }
        catch (SecurityTokenException ex)
        {
            // Catch-all para derivadas no listadas (ej. SecurityTokenReplayDetectedException).
            // No exponer detalles: ningún caller necesita más que el reason genérico.
            _logger.LogDebug(ex, "JWT validation falló con SecurityTokenException no mapeada");
            // Unmapped token errors report invalid_signature rather than a new reason, keeping
            // callers on the known reason set.
            return JwtValidationResult.Failure("invalid_signature");
        }
        catch (ArgumentException ex)
        {
            // JwtSecurityTokenHandler.ValidateToken puede lanzar ArgumentException al
            // parsear un string que no es JWT en absoluto. Mapear a malformed.
            _logger.LogDebug(ex, "JWT validation rechazó token malformado (ArgumentException)");
            return JwtValidationResult.Failure("malformed");
        }
    }

    /// <summary>
    /// LifetimeValidator usa el <see cref="TimeProvider"/> inyectado en vez de
    /// <see cref="DateTime.UtcNow"/>. Lanza las excepciones tipadas de
    /// <see cref="SecurityTokenValidationException"/> que <see cref="Validate"/> mapea a
    /// los reasons <c>not_yet_valid</c> y <c>expired</c>.
    /// </summary>
    private static bool ValidateLifetime(
        DateTime? notBefore,
        DateTime? expires,
        TokenValidationParameters validationParameters,
        TimeProvider time)
    {
        var now = time.GetUtcNow().UtcDateTime;

        // A missing nbf or exp is skipped here; a missing exp is still rejected earlier by
        // RequireExpirationTime.
        if (notBefore.HasValue && notBefore.Value > now + validationParameters.ClockSkew)
        {
            throw new SecurityTokenNotYetValidException("Token nbf en el futuro.");
        }

        if (expires.HasValue && expires.Value < now - validationParameters.ClockSkew)
        {
            throw new SecurityTokenExpiredException("Token exp en el pasado.");
        }

        return true;
    }

    /// <summary>
    /// Any device kind other than "mobile" or "web", including null or unknown values, gets the
    /// desktop audience.
    /// </summary>
    private static string ResolveAudience(string deviceKind, JwtOptions opts) =>
        deviceKind switch
        {
            "mobile" => opts.AudienceMobile,
            "web" => opts.AudienceWeb,
            _ => opts.AudienceDesktop // default + caso "desktop"
        };

    private static Guid? GetGuidClaim(ClaimsPrincipal principal, string claimName)
    {
        var raw = principal.FindFirst(claimName)?.Value;
        // Absent or non-Guid values yield null rather than throwing, which Validate turns into
        // missing_session_id.
        return Guid.TryParse(raw, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Lee la signing key de <c>KeyFile</c> con cache thread-safe. Si el archivo no existe,
    /// lo auto-genera con 32 bytes <c>RandomNumberGenerator.GetBytes</c> y lo persiste.
    /// En Windows aplica ACL: SYSTEM + Administrators + usuario actual full, sin herencia.
    /// Ver <c>docs/design/auth-system.md</c> §4.2 y §5.2.
    /// </summary>
    private byte[] GetSigningKey()
    {
        // Lock-free fast path: once set, the key is read without locking; the second null check
        // inside the lock stops two first callers from each generating and persisting a different
        // key.
        var cached = _cachedKey;
        if (cached is not null)
        {
            return cached;
        }

        lock (_keyLock)
        {
            if (_cachedKey is not null)
            {
                return _cachedKey;
            }

            var path = _options.CurrentValue.KeyFile;
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("JwtOptions.KeyFile no configurado.");
            }

            // Key choice happens once per cache lifetime; a KeyFile change via IOptionsMonitor is
            // only picked up after InvalidateKeyCache.
            _cachedKey = File.Exists(path) ? ReadExistingKey(path) : GenerateAndPersistKey(path);
            return _cachedKey;
        }
    }

    private byte[] ReadExistingKey(string path)
    {
        var raw = File.ReadAllBytes(path);
        // Any size other than exactly 32 bytes fails hard instead of padding or truncating, so a
        // truncated or edited file stops every Issue and Validate call until it is fixed.
        if (raw.Length != KeySizeBytes)
        {
            throw new InvalidOperationException(
                $"JWT signing key en '{path}' tiene {raw.Length} bytes; esperaba {KeySizeBytes}. " +
                $"Si fue corrompida, borrar el archivo y reiniciar (se regenera) o setear GARBEBEX_JWT_ROTATE_NOW=true.");
        }
        _logger.LogInformation("JWT signing key cargada (path={Path}, length={Length} bytes)", path, raw.Length);
        return raw;
    }

    private byte[] GenerateAndPersistKey(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var raw = RandomNumberGenerator.GetBytes(KeySizeBytes);

        // Writing to a unique temp name and then moving means a reader never sees a partially
        // written key file; the Guid suffix keeps concurrent processes from sharing a temp file.
        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tempPath, raw);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        try
        {
            // File.Move without overwrite throws if another process created the key first; the
            // temp file is removed and the exception surfaces instead of replacing a key other
            // instances already use.
            File.Move(tempPath, path);
        }
        catch (IOException)
        {
            // Cleanup failure is swallowed so the original IOException from the move is the one
            // rethrown.
            try { File.Delete(tempPath); } catch (IOException) { /* best-effort cleanup */ }
            throw;
        }

        // The ACL is applied after the move, so the file briefly carries inherited permissions; on
        // non-Windows the owner-only mode was already set on the temp file before the move.
        if (OperatingSystem.IsWindows())
        {
            ApplyRestrictiveAcl(path);
        }

        _logger.LogWarning(
            "JWT signing key generada en {Path} ({Length} bytes). Si reiniciás, esta clave persistirá; rotala con GARBEBEX_JWT_ROTATE_NOW=true al próximo start.",
            path, raw.Length);
        return raw;
    }

    /// <summary>
    /// Reemplaza la ACL del key file con: SYSTEM full + Administrators full + usuario actual
    /// full. <c>SetAccessRuleProtection(true, false)</c> deshabilita herencia del directorio
    /// padre (<c>CommonApplicationData</c> suele tener ACL laxa). Best-effort: si falla por
    /// permisos o plataforma, loguea warning y continúa — la ACL es
    /// endurecimiento adicional, no path crítico de auth.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void ApplyRestrictiveAcl(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            var acl = new FileSecurity();
            // Protection with preserveInheritance false drops every inherited entry, so only the
            // three rules added below grant access.
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            // GetCurrent().User can be null, and then only SYSTEM and Administrators keep access.
            var currentUserSid = WindowsIdentity.GetCurrent().User;
            if (currentUserSid is not null)
            {
                acl.AddAccessRule(new FileSystemAccessRule(
                    currentUserSid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
            fileInfo.SetAccessControl(acl);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex,
                "No se pudo aplicar ACL restrictiva al JWT key file {Path}. Verificar permisos del archivo manualmente.", path);
        }
    }

    /// <summary>
    /// Invalida el cache de la signing key. El próximo <see cref="Issue"/> o
    /// <see cref="Validate"/> recarga el archivo. Sobreescribe la memoria de los bytes viejos
    /// con ceros antes de soltar la referencia.
    /// </summary>
    internal void InvalidateKeyCache()
    {
        lock (_keyLock)
        {
            if (_cachedKey is not null)
            {
                // The array is zeroed in place, so any caller still holding the previously
                // returned reference sees all zero bytes from now on.
                CryptographicOperations.ZeroMemory(_cachedKey);
            }
            _cachedKey = null;
        }
    }
}
