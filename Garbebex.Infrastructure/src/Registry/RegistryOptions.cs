namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Configuración del cliente HTTP hacia el Registry (fase 7.15.5.B.1).
/// El bind a <c>appsettings.json</c> bajo la sección <c>"Registry"</c> es responsabilidad del
/// composition root cuando arranque el <c>IRegistryClient</c> real (7.15.5.B.4); este archivo
/// existe ya para que el wire-up sea trivial cuando llegue ese sub-fase.
///
/// Diseño: opciones inmutables. El timeout y los intentos se exponen porque el plan arquitectónico
/// (`Planificacion_Arquitectura_Registro_Garbebex.md §7.6` y §7.8) los fija como responsabilidad del
/// cliente: la ausencia del Registry NO debe romper el arranque local.
/// </summary>
public sealed class RegistryOptions
{
    /// <summary>Sección del appsettings.json que la implementación leerá.</summary>
    public const string SectionName = "Registry";

    /// <summary>Header obligatorio del Registry — snapshot 2026-05-07.</summary>
    public const string ApiVersionHeader = "X-API-Version";

    /// <summary>Valor del header <c>X-API-Version</c> (snapshot vigente).</summary>
    public const string ApiVersion = "2026-05-07";

    /// <summary>
    /// URL base del Registry. Default = producción. El composition root configura
    /// <c>https://api.registry-host.example/registry-stag</c> en builds de staging vía appsettings.
    /// </summary>
    public string BaseUrl { get; init; } = "https://api.registry-host.example/registry";

    /// <summary>
    /// Intervalo entre heartbeats recurrentes. El valor declarado en sesiones previas es 300s
    /// (5 min): lo bastante frecuente para detectar caídas en menos de 10 min, lo bastante
    /// laxo como para no saturar el endpoint cuando hay N licencias vivas.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; init; } = 300;

    /// <summary>Timeout del POST /register. Tope alto porque el alta inicial puede tardar.</summary>
    public int RegisterTimeoutSeconds { get; init; } = 10;

    /// <summary>
    /// Timeout del POST /heartbeat. Tope agresivo: el Registry es
    /// autoritativo sobre su latencia y aquí NO queremos colgar el dispatcher si degrada.
    /// </summary>
    public int HeartbeatTimeoutSeconds { get; init; } = 3;

    /// <summary>
    /// Timeout del GET /locate/{machine_id}. Una decisión huérfana durante la asocia
    /// con un usuario sentado frente al login; pasado este tope el flujo cae al camino local.
    /// </summary>
    public int LocateTimeoutSeconds { get; init; } = 5;

    /// <summary>
    /// Intentos máximos del POST /register antes de dar por buena la arrancada y delegar
    /// el reintento al loop in-run del heartbeat (que verá <see cref="Domain.Registry.IRegistryStateStore.GetAsync"/>
    /// con <c>RegisteredAt = null</c> y reintentará con backoff).
    /// </summary>
    public int RegisterMaxAttempts { get; init; } = 3;

    /// <summary>Backoff inicial de los reintentos del POST /register, en segundos.</summary>
    public int RegisterRetryInitialSeconds { get; init; } = 5;

    /// <summary>Backoff máximo del POST /register, en segundos.</summary>
    public int RegisterRetryMaxSeconds { get; init; } = 300;

    /// <summary>
    /// Opt-out del cliente: si es <c>true</c>, <see cref="Domain.Registry.IRegistryClient"/>
    /// reporta como deshabilitado y los callers Application/Hosted saltan todos los POST/GET.
    /// Se usa para tests arrancados con el host completo (DI/WebApplicationFactory) donde no
    /// queremos heartbeats nativos contra un Registry simulado, y para builds/despliegues que
    /// todavía no estén listos para reportar. Default = <c>false</c> (cliente activo).
    /// </summary>
    public bool Disabled { get; init; }
}
