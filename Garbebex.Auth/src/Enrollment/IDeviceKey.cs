namespace Garbebex.Auth.Enrollment;

/// <summary>
/// Par de claves del dispositivo. La clave privada no sale del objeto.
/// </summary>
public interface IDeviceKey : IDisposable
{
    /// <summary>Exporta la clave pública en formato SubjectPublicKeyInfo (DER).</summary>
    byte[] ExportSubjectPublicKeyInfo();

    /// <summary>Firma PKCS#1 v1.5 con SHA-256.</summary>
    byte[] SignPkcs1Sha256(byte[] data);
}
