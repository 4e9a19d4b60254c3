namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Parsea los metadatos de un comprobante UBL.
/// </summary>
public interface IUblMetadataParser
{
    /// <summary>
    /// Takes raw XML bytes and returns the parsed UBL metadata.
    /// </summary>
    UblMetadata Parse(byte[] xmlBytes);
}
