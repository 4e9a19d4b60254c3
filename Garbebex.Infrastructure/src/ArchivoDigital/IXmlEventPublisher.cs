namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Publica eventos sobre documentos XML de una empresa.
/// </summary>
public interface IXmlEventPublisher
{
    /// <summary>
    /// xmlDocumentId is nullable, so some events are not tied to a stored document.
    /// </summary>
    Task PublishAsync(
        Guid empresaId,
        string eventType,
        Guid? xmlDocumentId,
        string metadataJson,
        CancellationToken ct);
}
