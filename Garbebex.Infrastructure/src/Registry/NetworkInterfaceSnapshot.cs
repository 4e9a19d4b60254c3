namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// NIC del host capturada por <see cref="INetworkInterfaceProvider"/>: MAC (hex sin separadores),
/// label de la interfaz y sus IPs unicast.
/// </summary>
public sealed record NetworkInterfaceSnapshot(string MacAddress, string Label, IReadOnlyList<string> IpAddresses);
