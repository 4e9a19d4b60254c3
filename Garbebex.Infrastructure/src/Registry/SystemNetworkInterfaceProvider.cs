using System.Net.NetworkInformation;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Lee las NIC del host con <see cref="NetworkInterface.GetAllNetworkInterfaces"/>, sin filtrar.
/// </summary>
public sealed class SystemNetworkInterfaceProvider : INetworkInterfaceProvider
{
    public IReadOnlyList<NetworkInterfaceSnapshot> GetAll() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Select(nic => new NetworkInterfaceSnapshot(
                nic.GetPhysicalAddress().ToString(),
                nic.Name,
                nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToList()))
            .ToList();
}
