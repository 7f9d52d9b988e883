/*
 * The library's jobs, each through ConnectionFactory and the IConnection that it returns, against
 * the stand-in hub of stubs/Hub, run as its own process the way the README starts it; then the
 * rules that those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.AspNetCoreSignalR;
using Sellerix.SignalR.Example;
using Xunit;

namespace Sellerix.SignalR.Tests
{
    /// <summary>
    /// This inherits GetArgs but is a separate type. RpcMethods registers only MessageRequest, so a
    /// name lookup keyed by this type finds nothing.
    /// </summary>
    public class UnregisteredRequest : MessageRequest
    {
    }

    /// <summary>
    /// The stand-in hub on a free port of 127.0.0.1, kept across a hard kill and a new start.
    /// </summary>
    public sealed class HubProcess : IDisposable
    {
        /// <summary>
        /// The command is kept so that Start can relaunch the hub on the same port after Kill. A
        /// reconnecting client then finds it again at the same URL.
        /// </summary>
        private readonly string _arguments;
        private Process _process;

        public string Url { get; }

        public HubProcess(string token = null)
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped
            // straight away so that the hub process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/hub";
            // The path goes four directories up from AppContext.BaseDirectory and then into
            // stubs/Hub.
            string project = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Hub");
            // Because of --no-build, the hub project must already be built. A null token
            // interpolates as an empty string, so the hub's IsNullOrEmpty check leaves
            // authorization off.
            _arguments = $"run --no-build --project \"{project}\" -- --urls http://127.0.0.1:{port} --Token={token}";
            Start();
        }

        public void Start()
        {
            // Start blocks until the hub prints "Now listening on", for at most 60 seconds. Wait
            // with a timeout returns false instead of throwing, so after a timeout the test goes
            // on anyway.
            TaskCompletionSource listening = new TaskCompletionSource();
            // Standard output has to be redirected for OutputDataReceived to fire.
            // BeginOutputReadLine then starts the asynchronous reading.
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", _arguments) { RedirectStandardOutput = true } };
            _process.OutputDataReceived += (sender, e) =>
            {
                // Data is null once the output stream ends.
                if (e.Data != null && e.Data.Contains("Now listening on"))
                {
                    // TrySetResult ignores any later matching lines.
                    listening.TrySetResult();
                }
            };
            _process.Start();
            _process.BeginOutputReadLine();
            listening.Task.Wait(TimeSpan.FromSeconds(60));
        }

        public void Kill()
        {
            // Passing true kills the whole process tree, which includes the dotnet run host and
            // the hub it launched.
            _process.Kill(true);
            // This returns only after the process has exited.
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Kill();
        }
    }

    public class ConnectionTests
    {
        /// <summary>
        /// This limit bounds each wait for an echo or a close. When it runs out, WaitAsync throws
        /// TimeoutException, so the test fails instead of hanging.
        /// </summary>
        private static readonly TimeSpan _wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Echo registers a handler, runs send, and returns the first echoed string. The using
        /// block removes the handler afterwards, so repeated calls don't pile handlers up.
        /// RunContinuationsAsynchronously keeps the awaiting code off the connection's callback.
        /// </summary>
        private static async Task<string> Echo(IConnection connection, Func<Task> send)
        {
            TaskCompletionSource<string> received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (connection.On("ReceiveMessage", new[] { typeof(string) }, (args, state) =>
            {
                received.TrySetResult((string)args[0]);
                return Task.CompletedTask;
            }, null))
            {
                await send();
                return await received.Task.WaitAsync(_wait);
            }
        }

        /// <summary>
        /// Subscribe before starting or stopping, so that no close is missed. The 20-second timeout
        /// begins at this call, not at the later await. The result is null after StopAsync and an
        /// exception after the hub is killed.
        /// </summary>
        private static Task<Exception> WhenClosed(IConnection connection)
        {
            TaskCompletionSource<Exception> closed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.Closed += error =>
            {
                closed.TrySetResult(error);
                return Task.CompletedTask;
            };
            return closed.Task.WaitAsync(_wait);
        }

        /// <summary>
        /// This polls every 50 ms up to 400 times, about 20 seconds. The final assert then fails,
        /// reporting the state actually seen.
        /// </summary>
        private static async Task WaitFor(IConnection connection, ConnectionState state)
        {
            for (int i = 0; i < 400 && connection.State != state; i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(state, connection.State);
        }

        [Fact]
        public async Task DefaultFactoryConnectsSendsTypedRequestAndStops()
        {
            using HubProcess hub = new HubProcess();
            IConnection connection = new ConnectionFactory(new RpcMethods()).CreateConnection(hub.Url, "hub");
            Task<Exception> closed = WhenClosed(connection);
            await connection.StartAsync();
            Assert.Equal(ConnectionState.Connected, connection.State);
            Assert.NotEmpty(connection.ConnectionId);
            Assert.Equal("hello", await Echo(connection, () => connection.SendAsync(new MessageRequest { Text = "hello" })));
            await connection.StopAsync();
            Assert.Equal(ConnectionState.Disconnected, connection.State);
            // A stop the caller requested raises Closed with a null error.
            Assert.Null(await closed);
        }

        [Fact]
        public async Task AccessTokenFactoryConnectsWhereThePlainOneIsRefused()
        {
            using HubProcess hub = new HubProcess("secret");
            // The token "secret" produces "Bearer secret", which is the header the hub requires,
            // so StartAsync succeeds.
            await new ConnectionFactory(new RpcMethods(), () => Task.FromResult("secret"))
                .CreateConnection(hub.Url, "hub").StartAsync();
            IConnection plain = new ConnectionFactory(new RpcMethods()).CreateConnection(hub.Url, "hub");
            // Without a token the hub answers 401, which surfaces as HttpRequestException with
            // StatusCode Unauthorized.
            HttpRequestException error = await Assert.ThrowsAsync<HttpRequestException>(plain.StartAsync);
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }

        [Fact]
        public async Task HttpOptionsFactoryConnectsWithItsHeader()
        {
            using HubProcess hub = new HubProcess("secret");
            // Setting the header directly on the HTTP options gives the same bearer header without
            // a token delegate.
            IConnection connection = new ConnectionFactory(new RpcMethods(), options => options.Headers["Authorization"] = "Bearer secret")
                .CreateConnection(hub.Url, "hub");
            await connection.StartAsync();
            Assert.Equal(ConnectionState.Connected, connection.State);
        }

        [Fact]
        public async Task BuilderDelegateIsUsedAsGivenWithoutReconnect()
        {
            using HubProcess hub = new HubProcess();
            // The builder gets only WithUrl. After the hub is killed, the connection closes with
            // an error and ends Disconnected instead of Reconnecting.
            IConnection connection = new ConnectionFactory(new RpcMethods(), (url, builder) => builder.WithUrl(url))
                .CreateConnection(hub.Url, "hub");
            Task<Exception> closed = WhenClosed(connection);
            await connection.StartAsync();
            hub.Kill();
            Assert.NotNull(await closed);
            Assert.Equal(ConnectionState.Disconnected, connection.State);
        }

        [Fact]
        public async Task DefaultFactoryRefusesSendsUntilReconnected()
        {
            using HubProcess hub = new HubProcess();
            IConnection connection = new ConnectionFactory(new RpcMethods()).CreateConnection(hub.Url, "hub");
            InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => connection.SendAsync(new MessageRequest()));
            // Before StartAsync, SendAsync throws, and the message names the current state in
            // quotes.
            Assert.Contains("'Disconnected'", error.Message);
            await connection.StartAsync();
            hub.Kill();
            // With the default factory, killing the hub leaves the connection in Reconnecting
            // rather than closed.
            await WaitFor(connection, ConnectionState.Reconnecting);
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => connection.SendAsync(new MessageRequest()));
            Assert.Contains("'Reconnecting'", error.Message);
            // The hub relaunches on the same port. The echo then shows the reconnected client
            // reaching the hub method again.
            hub.Start();
            await WaitFor(connection, ConnectionState.Connected);
            Assert.Equal("back", await Echo(connection, () => connection.SendAsync(new MessageRequest { Text = "back" })));
        }

        [Fact]
        public async Task HubMethodNamesComeFromRawNameOrRegistration()
        {
            using HubProcess hub = new HubProcess();
            IConnection connection = new ConnectionFactory(new RpcMethods()).CreateConnection(hub.Url, "hub");
            await connection.StartAsync();
#pragma warning disable CS0612
            Assert.Equal("raw", await Echo(connection, () => connection.SendAsync("SendMessage", new object[] { "raw" })));
#pragma warning restore CS0612
            // The typed overload looks up the name by the request's exact type.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => connection.SendAsync(new UnregisteredRequest()));
        }

        [Fact]
        public async Task RemovedHandlersAreNotCalled()
        {
            using HubProcess hub = new HubProcess();
            IConnection connection = new ConnectionFactory(new RpcMethods()).CreateConnection(hub.Url, "hub");
            int removedCalls = 0;
            // Task.FromResult<int> is a Task, so the counter fits Func<Exception, Task>.
            Func<Exception, Task> removed = error => Task.FromResult(Interlocked.Increment(ref removedCalls));
            // Both handlers are removed before any event fires. The later echo and stop raise both
            // events, and awaiting closed makes sure Closed has fired before the count is checked.
            connection.On("ReceiveMessage", new[] { typeof(string) }, (args, state) => removed(null), null).Dispose();
            connection.Closed += removed;
            connection.Closed -= removed;
            Task<Exception> closed = WhenClosed(connection);
            await connection.StartAsync();
            await Echo(connection, () => connection.SendAsync(new MessageRequest { Text = "after" }));
            await connection.StopAsync();
            await closed;
            Assert.Equal(0, removedCalls);
        }

        [Fact]
        public void EndlessRetryPolicyAlwaysGivesItsFixedDelay()
        {
            // A count of 0, 1 or 10,000 gives the same delay: 500 ms by default, or whatever value
            // was given.
            foreach (long count in new long[] { 0, 1, 10_000 })
            {
                RetryContext context = new RetryContext { PreviousRetryCount = count };
                Assert.Equal(TimeSpan.FromMilliseconds(500), new EndlessRetryPolicy().NextRetryDelay(context));
                Assert.Equal(TimeSpan.FromSeconds(3), new EndlessRetryPolicy(TimeSpan.FromSeconds(3)).NextRetryDelay(context));
            }
        }

        [Fact]
        public void FactoryRequiresRpcMethods()
        {
            // Every constructor overload rejects a null RpcMethods with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new ConnectionFactory(null));
            Assert.Throws<ArgumentNullException>(() => new ConnectionFactory(null, () => Task.FromResult("")));
            Assert.Throws<ArgumentNullException>(() => new ConnectionFactory(null, options => { }));
            Assert.Throws<ArgumentNullException>(() => new ConnectionFactory(null, (url, builder) => { }));
        }
    }
}
