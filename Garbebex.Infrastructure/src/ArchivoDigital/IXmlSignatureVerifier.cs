namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Verifica la firma digital de un XML.
/// </summary>
public interface IXmlSignatureVerifier
{
    /// <summary>
    /// Takes raw XML bytes and returns the verification outcome.
    /// </summary>
    SignatureVerification Verify(byte[] xmlBytes);
}
