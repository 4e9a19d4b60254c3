using System.Net;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// IPs locales que se publican en el Registry (register + heartbeat): las de todas las NIC sin
/// loopback ni link-local IPv6, sin repetidas y en orden estable.
/// </summary>
public sealed class LocalIpCollector
{
    private readonly INetworkInterfaceProvider _provider;

    public LocalIpCollector(INetworkInterfaceProvider provider) => _provider = provider;

    public IReadOnlyList<string> Collect() =>
        _provider.GetAll()
            .SelectMany(nic => nic.IpAddresses)
            .Select(ip => IPAddress.TryParse(ip, out var parsed) ? parsed : null)
            .Where(ip => ip is not null && !IPAddress.IsLoopback(ip) && !ip.IsIPv6LinkLocal)
            .Select(ip => ip!.ToString())
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
}
