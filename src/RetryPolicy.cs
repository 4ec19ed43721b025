using Microsoft.AspNetCore.SignalR.Client;
using System;

namespace LanriZo.Play.Win
{
    /// <summary>
    /// Never gives up: waits 5 seconds before every reconnect attempt.
    /// </summary>
    public class RetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return TimeSpan.FromSeconds(5);
        }
    }
}
