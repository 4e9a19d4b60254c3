namespace Garbebex.Auth.Jwt;

/// <summary>
/// Opciones de configuración del subsistema JWT. Leídas del section <c>Jwt</c> de
/// <c>appsettings.json</c> via <c>IOptionsMonitor&lt;JwtOptions&gt;</c>. Ver
/// <c>docs/design/auth-system.md</c> §5.
/// </summary>
public sealed class JwtOptions
{
    /// <summary>Section name en <c>appsettings.json</c>.</summary>
    public const string SectionName = "Jwt";

    /// <summary>Issuer compartido por web/desktop/mobile. Hardcoded en appsettings, NO por device.</summary>
    public string Issuer { get; set; } = "garbebex-on-premise";

    /// <summary>Audience para device_kind=desktop. Default <c>garbebex-desktop</c>.</summary>
    public string AudienceDesktop { get; set; } = "garbebex-desktop";

    /// <summary>Audience para device_kind=mobile. Default <c>garbebex-mobile</c>.</summary>
    public string AudienceMobile { get; set; } = "garbebex-mobile";

    /// <summary>
    /// Audience para device_kind=web (SPA navegador). Default <c>garbebex-web</c>.
    /// </summary>
    public string AudienceWeb { get; set; } = "garbebex-web";

    /// <summary>
    /// TTL del sliding session token para device_kind=desktop. Default 30 días.
    /// Espejado del BLC viejo (<c>ExpTokenDesktop</c>).
    /// </summary>
    public TimeSpan SessionDurationDesktop { get; set; } = TimeSpan.FromDays(30);

    /// <summary>
    /// TTL del sliding session token para device_kind=mobile. Default 90 días.
    /// Espejado del BLC viejo (<c>ExpTokenMobile</c>).
    /// </summary>
    public TimeSpan SessionDurationMobile { get; set; } = TimeSpan.FromDays(90);

    /// <summary>
    /// TTL del mobile_bind_token (single-use). Default 15 min. Ver §4.8.
    /// </summary>
    public TimeSpan MobileBindTokenDuration { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Umbral de renovación (desktop) — el middleware emite nuevo JWT cuando ESTE es el TTL
    /// restante. Default 7 días. Ver §5.5.
    /// </summary>
    public TimeSpan SlideThresholdDesktop { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Umbral de renovación (mobile). Default 7 días.
    /// </summary>
    public TimeSpan SlideThresholdMobile { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Ruta del archivo con la signing key HMAC-SHA256. 32 bytes random raw, sin encoding.
    /// En producción: <c>%ProgramData%\Garbebex\jwt-signing-key</c>. Override por
    /// <c>GARBEBEX_JWT_KEY_FILE</c> en dev (típicamente <c>~/.garbebex/jwt-signing-key</c> en Linux
    /// o equivalente Windows).
    /// </summary>
    public string KeyFile { get; set; }
        = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "jwt-signing-key");
}
