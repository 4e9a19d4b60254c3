namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Resultado de la verificación de firma de un XML.
/// </summary>
public enum SignatureStatus
{
    /// <summary>
    /// Untrusted certificate and malformed input are kept apart from a plain invalid signature.
    /// </summary>
    Valid,
    Invalid,
    CertUntrusted,
    Malformed,
}
