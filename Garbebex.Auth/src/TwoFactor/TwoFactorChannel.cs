using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garbebex.Auth.TwoFactor;

/// <summary>Hub WebSocket in-memory que mapea user_id -> lista de devices connected. Soporta múltiples devices
/// por usuario (idealmente 1:1 según Model B v2.0, pero el hub tolera multi por seguridad operativa).</summary>
public sealed class TwoFactorChannel : ITwoFactorChannel
{
    private sealed class Conn
    {
        public required WebSocket Socket { get; init; }
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    // Estado in-memory: user_id -> device_id -> conexión. Threadsafe vía ConcurrentDictionary + bloqueo
    // del SemaphoreSlim antes de Send por connection (los WebSocket en .NET no son threadsafe para Send concurrente).
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, Conn>> _byUser = new();
    private readonly object _gate = new();

    /// <summary>
    /// This is a snapshot over concurrent bags and may be out of date while connections change.
    /// </summary>
    public int ConnectionCount => _byUser.Values.Sum(bag => bag.Count);

    public IDisposable Register(Guid userId, WebSocket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        var connId = Guid.NewGuid();
        // Each registration gets a new id, so the same socket registered twice yields two entries.
        lock (_gate)
        {
            var bag = _byUser.GetOrAdd(userId, _ => new ConcurrentDictionary<Guid, Conn>());
            bag[connId] = new Conn { Socket = socket };
        }
        return new Registration(this, userId, connId);
    }

    public async Task BroadcastAsync(Guid userId, string messageJson, CancellationToken cancellationToken)
    {
        // A user with no connections is a no-op, so a message sent while the phone is offline is
        // dropped.
        if (!_byUser.TryGetValue(userId, out var bag) || bag.IsEmpty) return;

        // UTF-8 sin BOM.
        var bytes = Encoding.UTF8.GetBytes(messageJson);

        // Devices are sent to one after another, so a slow socket delays the rest; enumerating a
        // ConcurrentDictionary while removing from it is allowed.
        foreach (var (connId, conn) in bag)
        {
            // Sockets that are not open are removed from the bag without a send attempt.
            if (conn.Socket.State != WebSocketState.Open) { Remove(userId, connId); continue; }
            // SendAsync NO es threadsafe en .NET — bloqueamos antes de enviar.
            await conn.SendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await conn.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
            {
                // A failed or cancelled send only removes that connection; the socket is not
                // closed here.
                Remove(userId, connId);
            }
            finally
            {
                conn.SendLock.Release();
            }
        }
    }

    private void Remove(Guid userId, Guid connId)
    {
        lock (_gate)
        {
            if (!_byUser.TryGetValue(userId, out var bag)) return;
            bag.TryRemove(connId, out _);
            // The empty-bag removal runs under the same lock as Register, so a new connection
            // is never dropped from _byUser.
            if (bag.IsEmpty) _byUser.TryRemove(userId, out _);
        }
    }

    private sealed class Registration : IDisposable
    {
        private readonly TwoFactorChannel _hub;
        private readonly Guid _userId;
        private readonly Guid _connId;
        private bool _disposed;

        public Registration(TwoFactorChannel hub, Guid userId, Guid connId)
        {
            _hub = hub; _userId = userId; _connId = connId;
        }

        /// <summary>
        /// Dispose runs only once, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _hub.Remove(_userId, _connId);
        }
    }
}
