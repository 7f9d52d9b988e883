/*
 * The states that a connection reports.
 */
namespace Sellerix.SignalR.Abstractions
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Connecting,
        Reconnecting
    }
}
