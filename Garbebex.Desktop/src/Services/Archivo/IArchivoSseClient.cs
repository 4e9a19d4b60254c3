/*
 * Two asynchronous message streams per company: XML events with an optional type filter, and
 * events for one job.
 */
namespace Garbebex.Desktop.Services.Archivo;

public interface IArchivoSseClient
{
    IAsyncEnumerable<ArchivoSseMessage> SubscribeXmlEventsAsync(
        Guid empresaId,
        string? typeFilter,
        CancellationToken ct);

    IAsyncEnumerable<ArchivoSseMessage> SubscribeJobEventsAsync(
        Guid empresaId,
        Guid jobId,
        CancellationToken ct);
}
