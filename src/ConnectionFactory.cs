/*
 * Builds Connection instances whose hub connections, by default, reconnect without limit and
 * resume with buffered messages. Each constructor fixes once how a fresh HubConnectionBuilder is
 * set up for a URL: plainly, with an access-token provider, with custom HTTP options, or with a
 * caller delegate that replaces the defaults. CreateConnection runs that delegate on a new builder
 * for each call. It then gives the built hub connection, the URL and the shared BaseRpcMethods to
 * Connection. Nothing here starts a connection.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Sellerix.SignalR.AspNetCoreSignalR
{
    public class ConnectionFactory : Abstractions.IConnectionFactory
    {
        /// <summary>
        /// Set by the constructor; it receives the URL and an empty builder and is responsible for
        /// setting the URL on it.
        /// </summary>
        private readonly Action<string, HubConnectionBuilder> _configureConnection;
        private readonly Abstractions.BaseRpcMethods _baseRpcMethods;

        public ConnectionFactory(Abstractions.BaseRpcMethods baseRpcMethods)
        {
            _baseRpcMethods = baseRpcMethods ?? throw new ArgumentNullException(nameof(baseRpcMethods));
            _configureConnection = (url, builder) => { DefaultBuilderConfiguration(builder).WithUrl(url); };
        }

        public ConnectionFactory(
            Abstractions.BaseRpcMethods baseRpcMethods,
            Func<Task<string>> accessTokenProvider)
        {
            _baseRpcMethods = baseRpcMethods ?? throw new ArgumentNullException(nameof(baseRpcMethods));
            _configureConnection = (url, builder) =>
            {
                DefaultBuilderConfiguration(builder).WithUrl(
                    url,
                    options => { options.AccessTokenProvider = accessTokenProvider; });
            };
        }

        public ConnectionFactory(
            Abstractions.BaseRpcMethods baseRpcMethods,
            Action<HttpConnectionOptions> configureHttpConnection)
        {
            _baseRpcMethods = baseRpcMethods ?? throw new ArgumentNullException(nameof(baseRpcMethods));
            _configureConnection = (url, builder) =>
            {
                DefaultBuilderConfiguration(builder).WithUrl(url, configureHttpConnection);
            };
        }

        public ConnectionFactory(
            Abstractions.BaseRpcMethods baseRpcMethods,
            Action<string, HubConnectionBuilder> configureConnection)
        {
            _baseRpcMethods = baseRpcMethods ?? throw new ArgumentNullException(nameof(baseRpcMethods));
            // Used exactly as given, so DefaultBuilderConfiguration is not applied and no endless
            // retry or stateful reconnect exists unless the caller adds it. This delegate is not
            // null-checked, so a null value only fails when CreateConnection invokes it.
            _configureConnection = configureConnection;
        }

        /// <summary>
        /// Registers EndlessRetryPolicy for automatic reconnect, enables stateful reconnect and
        /// sets its buffer size to 1_000_000 through the builder's services. It returns the same
        /// builder so the caller can chain WithUrl.
        /// </summary>
        private static IHubConnectionBuilder DefaultBuilderConfiguration(IHubConnectionBuilder builder)
        {
            builder
                .WithAutomaticReconnect(new EndlessRetryPolicy()).WithStatefulReconnect()
                .Services.Configure<HubConnectionOptions>(o =>
            {
                o.StatefulReconnectBufferSize = 1_000_000;
            });
            return builder;
        }

        public Abstractions.IConnection CreateConnection(string url, string hubName)
        {
            // A new builder is made for each call, so connections never share builder
            // configuration or services.
            HubConnectionBuilder hubBuilder = new HubConnectionBuilder();
            _configureConnection(url, hubBuilder);
            return new Connection(hubBuilder.Build(), url, _baseRpcMethods);
        }
    }
}
