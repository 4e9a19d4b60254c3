namespace Garbebex.Auth.Licensing;

/// <summary>
/// Estado actual del subsistema de licensing. Lo producen los servicios
/// <c>LicenseManager</c>, <c>GraceController</c> y <c>WorkerEventSubscriber</c>;
/// lo consume <c>LicensingMiddleware</c> para enrutar requests.
/// Ver <c>docs/design/auth-system.md</c> §7.5 y <c>.ai/licensing-client-slice-3b.md</c> §3.5.
/// </summary>
/// <remarks>
/// Mutaciones siempre via <c>with</c> (constructor cara al hot path). El bypass NO es un
/// estado: se representa con <c>State = "bypass"</c> y se detecta de forma separada en el
/// middleware. Strings como <c>State</c> evitan ciclos de referencia Auth↔Data y reusan
/// el shape que el endpoint <c>/api/licensing/status</c> va a serializar.
/// </remarks>
/// <param name="State">Estado discreto: <c>no_license_yet</c>, <c>active</c>,
/// <c>grace_N_days_left</c>, <c>grace_expired</c>, <c>bypass</c>, <c>worker_unreachable</c>.</param>
/// <param name="Plan">Plan de la última JWT cacheada (<c>null</c> si no hay licencia).</param>
/// <param name="ExpiresAt">Expiración de la última JWT cacheada.</param>
/// <param name="DaysUntilExpiry">Días que faltan hasta <c>ExpiresAt</c> (negativo si ya expiró).</param>
/// <param name="GraceDaysRemaining">Días de grace restantes mientras se sirve licencia local stale.</param>
/// <param name="LastError">Descripción humana del último fallo (refresh / instalación / decode).</param>
/// <param name="Jti">JTI de la JWT en cache; permite al worker detectar revocación.</param>
public sealed record LicensingStatus(
    string State,
    string? Plan,
    DateTimeOffset? ExpiresAt,
    int? DaysUntilExpiry,
    int? GraceDaysRemaining,
    string? LastError,
    string? Jti = null)
{
    /// <summary>
    /// Estado inicial cuando todavía no hay licencia (ni local ni resultado de refresh).
    /// Es el único estado que bloquea un write endpoint sin que sea <c>grace_expired</c>.
    /// </summary>
    public static LicensingStatus NoLicenseYet()
        => new("no_license_yet", null, null, null, null, null);

    /// <summary>
    /// Licencia válida al momento del último refresh. <paramref name="daysUntilExpiry"/> se
    /// computa en el caller con el <c>TimeProvider</c> inyectado.
    /// </summary>
    public static LicensingStatus Active(LicenseJwt license, int daysUntilExpiry)
        => new("active", license.Plan, license.ExpiresAt, daysUntilExpiry, null, null, license.Jti);

    /// <summary>
    /// Servimos licencia local "stale" durante el grace post-fallo del worker. Lectura OK,
    /// writes presencial OK (sin licencia é viva), writes online 403
    /// <c>already_served_online</c>. Transición a <see cref="GraceExpired"/> al agotarse.
    /// </summary>
    public static LicensingStatus Grace(LicenseJwt license, int graceDaysRemaining, string lastError)
        => new($"grace_{graceDaysRemaining}_days_left", license.Plan, license.ExpiresAt, null, graceDaysRemaining, lastError, license.Jti);

    /// <summary>
    /// El grace se agotó sin refresh exitoso. El UI debe mostrar bloqueo explícito y
    /// pedir verificar conectividad — no es silencioso (criterio en §7.5.2).
    /// </summary>
    public static LicensingStatus GraceExpired(LicenseJwt? license, string lastError)
        => new("grace_expired", license?.Plan, license?.ExpiresAt, null, 0, lastError, license?.Jti);

    /// <summary>
    /// Bypass dev activo (<c>GARBEBEX_LICENSING_BYPASS=true</c>). UI muestra banner rojo y
    /// los logs <c>LogWarning</c> cada N min — defensa contra activación por accidente en prod.
    /// </summary>
    public static LicensingStatus Bypass()
        => new("bypass", "BYPASS", null, null, null, "GARBEBEX_LICENSING_BYPASS=true — NUNCA en producción");

    /// <summary>
    /// El cliente nunca recibió una respuesta del worker y no hay nada cacheado —
    /// distinto de <see cref="NoLicenseYet"/> porque comunica falla de red activa.
    /// </summary>
    public static LicensingStatus WorkerUnreachable(string error)
        => new("worker_unreachable", null, null, null, null, error);
}
