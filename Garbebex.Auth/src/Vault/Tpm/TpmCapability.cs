using System.Collections.Generic;

namespace Garbebex.Auth.Vault.Tpm;

/// <summary>
/// Reporta si el proceso puede sellar/desellar un DEK contra el TPM del equipo, con el
/// nombre del provider NCrypt y la versión del TPM — útil para que el front muestre al owner
/// el estado en UI sin tener que invocar /vault/seal y leer 503.
/// </summary>
public sealed record TpmCapability(
    TpmCapabilityStatus Status,
    string? ProviderName,
    string? TpmVersion,
    IReadOnlyDictionary<int, byte[]> PcrValues)
{
    /// <summary>Atajo: el TPM está apagado, no soportado o no accesible.</summary>
    public static TpmCapability Unavailable(TpmCapabilityStatus status) => new(status, null, null, new Dictionary<int, byte[]>());

    /// <summary>
    /// Only Available counts as usable; every other status means the seal path must not be
    /// attempted, even if a provider name is present.
    /// </summary>
    public bool Available => Status == TpmCapabilityStatus.Available;
}
