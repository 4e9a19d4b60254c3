using System.Collections.Generic;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Cliente del stream de eventos SIRE de una empresa.
/// </summary>
public interface ISireEventStreamClient
{
    /// <summary>
    /// Produce eventos hasta que el cancellation token se dispara o el stream termina.
    /// </summary>
    IAsyncEnumerable<SireEvent> SubscribeAsync(Guid empresaId, CancellationToken ct);
}
