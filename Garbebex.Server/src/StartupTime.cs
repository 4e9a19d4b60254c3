using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Garbebex.Server;

/// <summary>
/// Reloj de uptime del proceso: arranca cuando se carga el ensamblado del servidor.
/// </summary>
public static class StartupTime
{
    public static Stopwatch ProcessStopwatch { get; } = Stopwatch.StartNew();

    [ModuleInitializer]
    internal static void Start() => _ = ProcessStopwatch;
}
