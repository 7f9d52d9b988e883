/*
 * A typed request to a hub method; BaseRpcMethods names the method by the request's type.
 */
namespace Sellerix.SignalR.Abstractions
{
    public interface IServerRpc
    {
        object[] GetArgs();
    }
}
