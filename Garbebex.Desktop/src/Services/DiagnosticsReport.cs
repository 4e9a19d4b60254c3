using System.Text;

namespace Garbebex.Desktop.Services;

/// <summary>Estado de un servicio de Windows de Garbebex, ya en texto legible.</summary>
public sealed record ServiceStatus(string Name, string State, bool Running);

/// <summary>
/// Lo que junta <see cref="DiagnosticsService"/>: servicios, eventos de Windows y la cola del log del
/// servidor. <see cref="ToText"/> lo arma como texto para copiar y pasar a soporte.
/// </summary>
public sealed record DiagnosticsReport(
    IReadOnlyList<ServiceStatus> Services,
    string WindowsEvents,
    string ServerLogTail,
    DateTimeOffset CollectedAt)
{
    public string ToText(string installedVersion)
    {
        var sb = new StringBuilder()
            .AppendLine($"Garbebex Desktop {installedVersion} · diagnóstico {CollectedAt:yyyy-MM-dd HH:mm:ss}")
            .AppendLine("Servicios:");
        foreach (var s in Services)
        {
            sb.AppendLine($"  [{(s.Running ? "OK" : "--")}] {s.Name}: {s.State}");
        }
        // Las secciones vacías se omiten (sin eventos o sin log del servidor).
        if (WindowsEvents.Length > 0) sb.AppendLine("Eventos de Windows:").AppendLine(WindowsEvents);
        if (ServerLogTail.Length > 0) sb.AppendLine("Log del servidor:").AppendLine(ServerLogTail);
        return sb.ToString().TrimEnd();
    }
}
