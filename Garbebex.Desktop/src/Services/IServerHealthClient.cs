using Garbebex.Desktop.Models;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Polls the health of the GARBEBEX server.
/// </summary>
public interface IServerHealthClient
{
    /// <summary>
    /// Returns a snapshot of the server's health at the time of the poll.
    /// </summary>
    Task<HealthSnapshot> PollAsync(CancellationToken cancellationToken);
}
