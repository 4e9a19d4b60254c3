namespace Garbebex.Infrastructure.DataSource;

/// <summary>
/// Configuración del scheduler de la sincronización incremental automática,
/// bound a <see cref="SectionName"/>. El incremental corre en una ventana nocturna
/// acotada (<see cref="VentanaInicio"/>–<see cref="VentanaFin"/>) y re-consulta los
/// últimos <see cref="MesesHaciaAtras"/> meses.
/// </summary>
public sealed class SchedulerOptions
{
    /// <summary>Sección para <c>IConfiguration.GetSection</c>.</summary>
    public const string SectionName = "IncrementalSyncScheduler";

    /// <summary>Kill-switch operativo (env var IncrementalSyncScheduler__Disabled=true
    /// para apagar sin redeploy). Default: corre.</summary>
    public bool Disabled { get; set; }

    /// <summary>Inicio de la ventana nocturna en la que el scheduler está habilitado.
    /// Default: 02:00.</summary>
    public TimeOnly VentanaInicio { get; set; } = new(2, 0);

    /// <summary>Fin de la ventana nocturna. Default: 05:00.</summary>
    public TimeOnly VentanaFin { get; set; } = new(5, 0);

    /// <summary>Techo del jitter aleatorio, en segundos. Default: 300.</summary>
    public int JitterMaxSegundos { get; set; } = 300;

    /// <summary>Intervalo entre ticks del scheduler en ventana. Default: 30 min.</summary>
    public int TickIntervalMinutos { get; set; } = 30;

    /// <summary>Meses hacia atrás que el scheduler re-sincroniza en cada tick.
    /// Default: 2.</summary>
    public int MesesHaciaAtras { get; set; } = 2;
}
