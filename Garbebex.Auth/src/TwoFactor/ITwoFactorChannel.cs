using System.Net.WebSockets;

namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Registry de conexiones WebSocket per-user.
/// </summary>
public interface ITwoFactorChannel
{
    /// <summary>Registra un socket. Dispose del <see cref="IDisposable"/> saca de la lista.</summary>
    IDisposable Register(Guid userId, WebSocket socket);

    /// <summary>
    /// Broadcast a todos los sockets del user.
    /// </summary>
    Task BroadcastAsync(Guid userId, string messageJson, CancellationToken cancellationToken);

    /// <summary>Cantidad de conexiones activas.</summary>
    int ConnectionCount { get; }
}
