namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Proveedor de network interfaces del host (MAC + label) para cálculo de fingerprint.
///
/// <para>Spec: hardware-fingerprint.md + ADR-005 §3 (NIC labels).
/// Devuelve únicamente datos crudos; el filtrado y ordenamiento lo hace el handler.</para>
/// </summary>
public interface INetworkInterfaceProvider
{
    /// <summary>
    /// Captura todas las NIC del host en el momento de la llamada.
    /// </summary>
    /// <returns>lista de interfaces; puede estar vacía si no hay red.</returns>
    IReadOnlyList<NetworkInterfaceSnapshot> GetAll();
}
