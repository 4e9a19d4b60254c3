/*
 * Three connection states: still connecting, connected, or down.
 */
namespace Garbebex.Desktop.Models;

public enum ConnectionStatus
{
    Connecting,
    Connected,
    Down,
}
