namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Ingesta de comprobantes XML, por lote (directorio de staging) o individual.
/// </summary>
public interface IXmlIngestor
{
    /// <summary>Ingesta todos los XML del directorio de staging de un job CCE.</summary>
    Task<IngestSummary> IngestJobAsync(
        Guid empresaId,
        Guid cceJobId,
        string stagingDir,
        CancellationToken ct);

    /// <summary>Ingesta un único XML.</summary>
    Task<IngestSummary> IngestSingleXmlAsync(
        Guid empresaId,
        Guid? cceJobId,
        string fuente,
        byte[] xmlBytes,
        string originalFilename,
        CancellationToken ct);
}
