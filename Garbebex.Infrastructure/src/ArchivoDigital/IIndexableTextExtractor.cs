namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Extrae el texto indexable de un XML.
/// </summary>
public interface IIndexableTextExtractor
{
    /// <summary>
    /// Takes raw XML bytes and returns the text used for indexing.
    /// </summary>
    string Extract(byte[] xmlBytes);
}
