/*
 * Builds connections to a hub; none of them is started.
 */
namespace Sellerix.SignalR.Abstractions
{
    public interface IConnectionFactory
    {
        IConnection CreateConnection(string url, string hubName);
    }
}
