namespace Garbebex.Infrastructure.MachineId;

/// <summary>
/// Snapshot del fingerprint de hardware capturado contra el sistema operativo.
/// </summary>
public sealed record HardwareSnapshot(string? CpuId, string? DiskId, string? BoardId)
{
    /// <summary>
    /// Whitespace-only components count as present here, while the capture code already turns blank
    /// WMI values into null.
    /// </summary>
    public bool HasAnyValue => !string.IsNullOrEmpty(CpuId) || !string.IsNullOrEmpty(DiskId) || !string.IsNullOrEmpty(BoardId);

    public static readonly HardwareSnapshot Empty = new(null, null, null);
}
