/*
 * Wraps a SignalR HubConnection behind the abstract connection interface, passing lifecycle calls,
 * event subscriptions and close notifications straight through to it. Typed sends get the hub
 * method name from the shared BaseRpcMethods by request type and take their arguments from the
 * request itself. They are refused unless the hub reports Connected. State is read from the hub
 * connection on every access and mapped onto the abstract enum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Sellerix.SignalR.AspNetCoreSignalR
{
    public class Connection : Abstractions.IConnection
    {
        private readonly HubConnection _hubConnection;
        /// <summary>
        /// Shared with the factory that built this connection; it maps a request type to the hub
        /// method name sent over the wire.
        /// </summary>
        private readonly Abstractions.BaseRpcMethods _baseRpcMethods;
        public string Url { get; }

        public string HubName
        {
            get { return ""; }
        }

        /// <summary>
        /// Read live from the hub connection, so it follows whatever the underlying client reports
        /// after each reconnect.
        /// </summary>
        public string ConnectionId => _hubConnection.ConnectionId;

        public Connection(HubConnection hubConnection, string url, Abstractions.BaseRpcMethods baseRpcMethods)
        {
            _hubConnection = hubConnection;
            _baseRpcMethods = baseRpcMethods;
            Url = url;
        }

        public Abstractions.ConnectionState State => ConvertState(_hubConnection.State);

        /// <summary>
        /// Handlers are attached directly to the hub connection's Closed event, so removal needs
        /// the same delegate instance that was added.
        /// </summary>
        public event Func<Exception, Task> Closed
        {
            add => _hubConnection.Closed += value;
            remove => _hubConnection.Closed -= value;
        }

        public IDisposable On(string eventName, Type[] parametersTypes, Func<object[], object, Task> func, object state)
        {
            return _hubConnection.On(eventName, parametersTypes, func, state);
        }

        /// <summary>
        /// Sends by raw method name and skips the connected-state check that the typed overload
        /// performs.
        /// </summary>
        [Obsolete] public Task SendAsync(string methodName, object[] args, CancellationToken cancellationToken = default)
        {
            return _hubConnection.SendCoreAsync(methodName, args, cancellationToken);
        }

        public Task SendAsync<TRequest>(TRequest request, CancellationToken cancellationToken = default)
            where TRequest : Abstractions.IServerRpc
        {
            // Checked before anything else, so a send while Connecting or Reconnecting throws
            // here, for example with "Cannot send a request while the connection is in the
            // 'Reconnecting' state.", and never reaches the hub connection.
            ThrowIfNotConnected();
            string methodName = _baseRpcMethods.GetMethodName<TRequest>();
            object[] args = request.GetArgs();
            return _hubConnection.SendCoreAsync(methodName, args, cancellationToken);
        }

        public async Task StartAsync()
        {
            await _hubConnection.StartAsync();
        }

        public async Task StopAsync()
        {
            await _hubConnection.StopAsync();
        }

        /// <summary>
        /// A value outside the four mapped states throws ArgumentOutOfRangeException from the State
        /// getter, and therefore also from every typed send.
        /// </summary>
        private Abstractions.ConnectionState ConvertState(HubConnectionState state)
        {
            return state switch
            {
                HubConnectionState.Disconnected => Abstractions.ConnectionState.Disconnected,
                HubConnectionState.Connected => Abstractions.ConnectionState.Connected,
                HubConnectionState.Connecting => Abstractions.ConnectionState.Connecting,
                HubConnectionState.Reconnecting => Abstractions.ConnectionState.Reconnecting,
                _ => throw new ArgumentOutOfRangeException(nameof(state), $"Invalid HubConnectionState {state}")
            };
        }

        private void ThrowIfNotConnected()
        {
            if (State != Abstractions.ConnectionState.Connected)
            {
                throw new InvalidOperationException(
                    $"Cannot send a request while the connection is in the '{State}' state.");
            }
        }
    }
}
