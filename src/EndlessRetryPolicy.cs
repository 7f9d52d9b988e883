/*
 * Reconnect policy that never gives up and waits the same fixed delay before every attempt.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace Sellerix.SignalR.AspNetCoreSignalR
{
    public class EndlessRetryPolicy : IRetryPolicy
    {
        private readonly TimeSpan _retryTimeout;

        public EndlessRetryPolicy() : this(TimeSpan.FromMilliseconds(500))
        {
        }

        public EndlessRetryPolicy(TimeSpan retryTimeout)
        {
            _retryTimeout = retryTimeout;
        }

        /// <summary>
        /// Ignores the retry context and never returns null, which the client treats as the signal
        /// to stop. Attempts therefore go on indefinitely, 500 ms apart by default.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return _retryTimeout;
        }
    }
}
