namespace Garbebex.Domain.Services;

/// <summary>
/// Verificador Ed25519 de releases.
/// Recibe el contenido y la firma desacoplados (no lee archivos del cliente).
/// </summary>
public interface IReleaseSignatureVerifier
{
    /// <summary>
    /// Retorna true solo si la firma es válida para el contenido dado.
    /// </summary>
    /// <param name="content">Bytes del payload firmado (el .msi o el .block).</param>
    /// <param name="signature">Bytes de la firma Ed25519.</param>
    bool Verify(byte[] content, byte[] signature);
}
