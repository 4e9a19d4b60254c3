namespace Garbebex.Infrastructure.MachineId;

/// <summary>
/// Captura un snapshot de los atributos de hardware que componen el fingerprint.
///
/// <para>Spec: hardware-fingerprint.md §8 + ADR-005 §3. Devuelve únicamente
/// datos; el cálculo del fingerprint vive en el handler.</para>
/// </summary>
public interface IHardwareFingerprint
{
    /// <summary>
    /// Captura el snapshot de hardware del dispositivo.
    /// </summary>
    /// <returns>snapshot del hardware capturado — nunca null.</returns>
    HardwareSnapshot Capture();
}
