using System;

namespace Garbebex.Desktop.Models
{
    /// <summary>
    /// Snapshot del estado del Agent capturado por el poll periodico de la ventana
    /// principal. Inmutable para que la UI lo pueda compartir entre threads sin locks.
    /// </summary>
    public sealed record HealthSnapshot(
        string Status,
        string Version,
        string MachineId,
        DateTimeOffset PolledAt);
}
