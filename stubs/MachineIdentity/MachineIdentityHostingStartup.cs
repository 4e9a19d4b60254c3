// Stand-in for WMI (Windows Management Instrumentation): on Windows the server registers
// WindowsHardwareFingerprint (WMI CPU/disk/board serials) through AddGarbebexMachineId. Off Windows,
// this hosting-startup assembly (ASPNETCORE_HOSTINGSTARTUPASSEMBLIES=Garbebex.Stubs.MachineIdentity)
// registers a fingerprint read from this Linux machine's own identity files, plus the project's
// MachineIdProvider wired exactly as AddGarbebexMachineId does (GARBEBEX_MACHINE_ID_FILE honoured).
using Garbebex.Domain;
using Garbebex.Infrastructure.MachineId;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

[assembly: HostingStartup(typeof(Garbebex.Stubs.MachineIdentity.MachineIdentityHostingStartup))]

namespace Garbebex.Stubs.MachineIdentity;

public sealed class MachineIdentityHostingStartup : IHostingStartup
{
    public void Configure(IWebHostBuilder builder) => builder.ConfigureServices(services =>
    {
        services.AddSingleton<IHardwareFingerprint, LinuxHardwareFingerprint>();

        var machineIdFileOverride = Environment.GetEnvironmentVariable("GARBEBEX_MACHINE_ID_FILE");
        services.AddSingleton<IMachineIdProvider>(sp => new MachineIdProvider(
            sp.GetRequiredService<IHardwareFingerprint>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<ILogger<MachineIdProvider>>(),
            string.IsNullOrWhiteSpace(machineIdFileOverride) ? null : machineIdFileOverride));
    });
}

/// <summary>
/// The three WMI components, read from Linux: CPU = /proc/cpuinfo (serial, else model name),
/// disk = /etc/machine-id (the OS install's id), board = DMI board serial or product UUID when
/// readable, else the hostname. An unreadable part stays null, as with WMI.
/// </summary>
public sealed class LinuxHardwareFingerprint(ILogger<LinuxHardwareFingerprint> logger) : IHardwareFingerprint
{
    public HardwareSnapshot Capture()
    {
        var cpuInfo = Read("/proc/cpuinfo")?.Split('\n') ?? [];
        var cpu = CpuField(cpuInfo, "Serial") ?? CpuField(cpuInfo, "model name");
        var disk = Read("/etc/machine-id") ?? Read("/var/lib/dbus/machine-id");
        var board = Read("/sys/class/dmi/id/board_serial") ?? Read("/sys/class/dmi/id/product_uuid")
            ?? (string.IsNullOrWhiteSpace(Environment.MachineName) ? null : Environment.MachineName);

        logger.LogInformation("hardware_fingerprint_captured cpu_present={CpuPresent} disk_present={DiskPresent} board_present={BoardPresent}",
            cpu is not null, disk is not null, board is not null);
        return new HardwareSnapshot(cpu, disk, board);
    }

    private static string? CpuField(string[] lines, string name) => lines
        .Where(l => l.StartsWith(name, StringComparison.Ordinal) && l.Contains(':'))
        .Select(l => l[(l.IndexOf(':') + 1)..].Trim())
        .FirstOrDefault(v => v.Length > 0);

    private string? Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path).Trim();
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug("identity_read_failed path={Path}", path);
            return null;
        }
    }
}
