/*
 * Maps each request type to the hub method name sent over the wire. A caller derives from it and
 * registers every request type it sends.
 */
using System;
using System.Collections.Generic;

namespace Sellerix.SignalR.Abstractions
{
    public abstract class BaseRpcMethods
    {
        private readonly Dictionary<Type, string> _methodNames = new Dictionary<Type, string>();

        protected void Register<TRequest>(string methodName)
            where TRequest : IServerRpc
        {
            _methodNames[typeof(TRequest)] = methodName;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a request type that was never registered.
        /// </summary>
        public string GetMethodName<TRequest>()
            where TRequest : IServerRpc
        {
            return _methodNames[typeof(TRequest)];
        }
    }
}
