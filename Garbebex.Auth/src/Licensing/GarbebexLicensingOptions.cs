using Garbebex.Auth.Jwt;

namespace Garbebex.Auth.Licensing;

/// <summary>
/// Opciones de configuración del cliente licensing (worker → Desktop). Leídas del
/// section <c>Licensing</c> de <c>appsettings.json</c>. Override por env var
/// <c>Licensing__&lt;Prop&gt;</c> (en runtime) o <c>GARBEBEX_LICENSING__&lt;PROP&gt;</c>
/// (scripts). Ver <c>docs/design/auth-system.md</c> §7.4.
/// </summary>
/// <remarks>
/// El desambiguador de modo (online/presencial) NO vive acá: se deriva en runtime de
/// <c>Config:TerminalNumber</c> (<c>0</c> ⇒ online, <c>1..9</c> ⇒ presencial).
/// </remarks>
public sealed class GarbebexLicensingOptions
{
    /// <summary>Section name en <c>appsettings.json</c>.</summary>
    public const string SectionName = "Licensing";

    /// <summary>
    /// Bypass de chequeo de licencia (<c>GARBEBEX_LICENSING_BYPASS=true</c>). Default <c>false</c>.
    /// SOLO dev local. <c>LogWarning</c> cada <see cref="BypassWarnInterval"/> mientras está
    /// activo. En prod debe quedar en <c>false</c>. Ver <c>docs/design/auth-system.md</c> §7.4.
    /// </summary>
    public bool Bypass { get; set; }

    /// <summary>
    /// Base del worker de licensing. Default hardcoded (prod); dev override por
    /// <c>GARBEBEX_LICENSING_WORKER_URL=http://localhost:8787</c>. Sólo origen — los sub-paths
    /// son constantes en el código.
    /// </summary>
    public string WorkerUrl { get; set; } = "https://worker.licensing-service.example";

    /// <summary>
    /// Issuer esperado para validar <c>iss</c> de la JWT del worker (cadena literal de
    /// <c>JWT_ISSUER</c> del worker). Endurece la defensa en profundidad frente a una JWT
    /// firmada por la misma key pero con otro propósito.
    /// </summary>
    public string ExpectedIssuer { get; set; } = "worker.licensing-service.example";

    /// <summary>
    /// Audience esperado para validar <c>aud</c> de la JWT del worker (cadena literal de
    /// <c>JWT_AUDIENCE_LICENSING</c> del worker). Default <c>"garbebex-on-premise"</c>. Bloquea
    /// el "canal lateral" donde un atacante intenta usar la JWT de licencia contra endpoints
    /// de otro propósito (auth de usuarios) que comparten la signing key.
    /// </summary>
    public string ExpectedAudience { get; set; } = "garbebex-on-premise";

    /// <summary>
    /// Tolerancia de reloj (segundos) al validar nbf/exp en la JWT del worker. Default 60s.
    /// </summary>
    public int ClockSkewSeconds { get; set; } = 60;

    /// <summary>Reintentos del <c>POST /refresh</c> en fallo transitorio (5xx, timeout).</summary>
    public int RetryAttempts { get; set; } = 3;

    /// <summary>
    /// Umbral (días) bajo el cual el middleware/cliente intenta renovar antes de la expiración.
    /// Si la licencia actual expira en &lt; <c>RenewThresholdDays</c> días, polea con más urgencia.
    /// </summary>
    public int RenewThresholdDays { get; set; } = 30;

    /// <summary>
    /// Días de grace tras fallo persistente del worker. Durante este grace served local stale
    /// (lectura OK, writes presencial OK). Tras consumirse sin refresh exitoso transita a
    /// <c>grace_expired</c>. Ver <c>docs/design/auth-system.md</c> §7.5.2.
    /// </summary>
    public int GraceDays { get; set; } = 7;

    /// <summary>
    /// Ruta del archivo con la última JWT firmada por el worker. En producción:
    /// <c>%ProgramData%\Garbebex\license.jwt</c>. Override por
    /// <c>GARBEBEX_LICENSING__LICENSEFILEPATH</c>.
    /// </summary>
    public string LicenseFilePath { get; set; }
        = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "license.jwt");

    /// <summary>
    /// Ruta del archivo con la device key. Path externo a la DB SQL: al reset de la DB la
    /// key sobrevive. Default: <c>%ProgramData%\Garbebex\config\.garbebex-device-key</c>. Override por
    /// <c>GARBEBEX_LICENSING__DEVICEKEYFILEPATH</c>.
    /// </summary>
    public string DeviceKeyFilePath { get; set; }
        = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "config", ".garbebex-device-key");

    /// <summary>
    /// Interval entre checks de estado de licencia. Default 1 hora.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Interval entre logs <c>LogWarning</c> de bypass activo
    /// (<c>GARBEBEX_LICENSING_BYPASS=true</c>). Default 60s. Override
    /// por <c>GARBEBEX_LICENSING__BYPASSWARNINTERVAL</c> (formato <c>TimeSpan</c>, ej. <c>00:01:00</c>).
    /// </summary>
    public TimeSpan BypassWarnInterval { get; set; } = TimeSpan.FromSeconds(60);
}
