/*
 * Builds a hardware snapshot from three WMI queries on Windows: processor ids, serials of non-USB
 * disk drives, and the baseboard serial. Each reader catches any exception, logs a warning and
 * yields null for its part, so one failing query does not stop the others. The snapshot can end up
 * with every field null.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.MachineId;

/// <summary>
/// Captura el fingerprint de hardware en Windows usando WMI:
/// - CPU: Win32_Processor.ProcessorId (varios valores unidos con '|')
/// - Discos: Win32_DiskDrive.SerialNumber (no-USB, unidos con '|')
/// - Placa: Win32_BaseBoard.SerialNumber (primer valor no vacío)
///
/// Si WMI falla, el componente queda vacío y la captura continúa. Esto es deliberado:
/// se privilegia el arranque sobre la completitud del fingerprint.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareFingerprint : IHardwareFingerprint
{
    private readonly ILogger<WindowsHardwareFingerprint> _logger;

    public WindowsHardwareFingerprint(ILogger<WindowsHardwareFingerprint> logger)
    {
        _logger = logger;
    }

    public HardwareSnapshot Capture()
    {
        var cpu = TryReadCpu();
        var disk = TryReadDisk();
        var board = TryReadBoard();

        // Only presence flags are logged, never the identifiers themselves.
        _logger.LogInformation("hardware_fingerprint_captured cpu_present={CpuPresent} disk_present={DiskPresent} board_present={BoardPresent}",
            cpu is not null, disk is not null, board is not null);

        return new HardwareSnapshot(cpu, disk, board);
    }

    private string? TryReadCpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            var ids = new List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                // Each returned ManagementObject is disposed as soon as its property has been
                // read.
                using (obj)
                {
                    var pid = obj["ProcessorId"]?.ToString();
                    // Null or blank ids are skipped; processor ids are kept untrimmed.
                    if (!string.IsNullOrWhiteSpace(pid)) ids.Add(pid);
                }
            }
            // Several processors give one string in enumeration order, so ids A and B become
            // "A|B". No processors gives null rather than an empty string.
            return ids.Count > 0 ? string.Join("|", ids) : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "wmi_cpu_read_failed");
            return null;
        }
    }

    private string? TryReadDisk()
    {
        try
        {
            // The WQL filter drops USB-attached drives, so those drives do not change the disk
            // part.
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber, InterfaceType FROM Win32_DiskDrive WHERE InterfaceType <> 'USB'");
            var ids = new List<string>();
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    var sn = obj["SerialNumber"]?.ToString();
                    // Serials are trimmed before being joined with '|'.
                    if (!string.IsNullOrWhiteSpace(sn)) ids.Add(sn.Trim());
                }
            }
            return ids.Count > 0 ? string.Join("|", ids) : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "wmi_disk_read_failed");
            return null;
        }
    }

    private string? TryReadBoard()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    var sn = obj["SerialNumber"]?.ToString();
                    // Returns the first non-blank board serial, trimmed; any further boards are
                    // ignored.
                    if (!string.IsNullOrWhiteSpace(sn)) return sn.Trim();
                }
            }
            // No rows, or only blank serials, give null.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "wmi_board_read_failed");
            return null;
        }
    }
}
