/*
 * A connection to a hub as the rest of the project sees it, whatever client library lies behind it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.SignalR.Abstractions
{
    public interface IConnection
    {
        string Url { get; }
        string HubName { get; }
        string ConnectionId { get; }
        ConnectionState State { get; }

        event Func<Exception, Task> Closed;

        IDisposable On(string eventName, Type[] parametersTypes, Func<object[], object, Task> func, object state);

        [Obsolete] Task SendAsync(string methodName, object[] args, CancellationToken cancellationToken = default);

        Task SendAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
            where TRequest : IServerRpc;

        Task StartAsync();

        Task StopAsync();
    }
}
