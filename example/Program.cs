/*
 * Example caller: connects to the hub at the URL given first, with the access token given second
 * if any, sends each line of standard input as a typed request and prints every echo that the hub
 * broadcasts back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.SignalR.Abstractions;
using Sellerix.SignalR.AspNetCoreSignalR;

namespace Sellerix.SignalR.Example
{
    /// <summary>
    /// Text is the one argument the hub method receives: GetArgs wraps it in a one-element array,
    /// so a null Text still sends one null argument.
    /// </summary>
    public class MessageRequest : IServerRpc
    {
        public string Text { get; set; }

        public object[] GetArgs()
        {
            return new object[] { Text };
        }
    }

    public class RpcMethods : BaseRpcMethods
    {
        public RpcMethods()
        {
            // This maps MessageRequest to the hub method "SendMessage". Sending a request type
            // that was never registered throws KeyNotFoundException.
            Register<MessageRequest>("SendMessage");
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // With a second argument, that string becomes the access token, handed over as an
            // already-completed task. With only the URL, no token is sent. args[0] is always
            // required.
            IConnectionFactory factory = args.Length > 1
                ? new ConnectionFactory(new RpcMethods(), () => Task.FromResult(args[1]))
                : new ConnectionFactory(new RpcMethods());
            IConnection connection = factory.CreateConnection(args[0], "hub");
            // The count starts at zero. The handler releases it once for each ReceiveMessage, so
            // broadcasts from other clients of the hub count too.
            SemaphoreSlim echoes = new SemaphoreSlim(0);
            connection.On("ReceiveMessage", new[] { typeof(string) }, (arguments, state) =>
            {
                Console.WriteLine($"Echo: {arguments[0]}");
                echoes.Release();
                return Task.CompletedTask;
            }, null);
            connection.Closed += error =>
            {
                Console.WriteLine($"Closed: {error?.Message ?? "stopped"}");
                return Task.CompletedTask;
            };
            await connection.StartAsync();
            Console.WriteLine($"State: {connection.State}, ConnectionId: {connection.ConnectionId}");
            int sent = 0;
            string line;
            // ReadLine returns null at the end of input, which ends the loop. An empty line is
            // still sent.
            while ((line = Console.ReadLine()) != null)
            {
                await connection.SendAsync(new MessageRequest { Text = line });
                sent++;
            }
            // This takes one count for each line sent, waiting at most 10 seconds each time.
            // WaitAsync returns false instead of throwing on timeout, so a missing echo only
            // delays the stop.
            for (int i = 0; i < sent; i++)
            {
                await echoes.WaitAsync(TimeSpan.FromSeconds(10));
            }
            await connection.StopAsync();
            Console.WriteLine($"State: {connection.State}");
        }
    }
}
