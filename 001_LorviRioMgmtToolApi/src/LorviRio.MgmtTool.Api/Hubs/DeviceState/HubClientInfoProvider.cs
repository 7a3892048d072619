/*
 * Lets components subscribe to client connections, and calls every subscriber in subscription
 * order when the hub reports a new client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorviRio.MgmtTool.Api.Hubs.DeviceState
{
    public class HubClientInfoProvider : IHubClientInfoProvider
    {
        private readonly List<Action<ClientRegistration>> _callbacks = new List<Action<ClientRegistration>>();

        public Task OnClientConnected(ClientRegistration registration)
        {
            Action<ClientRegistration>[] callbacks;
            // The callbacks are copied under the lock and run outside it, so a callback can
            // subscribe again without deadlocking, and running callbacks don't block new
            // subscribers.
            lock (_callbacks)
                callbacks = _callbacks.ToArray();

            foreach (var callback in callbacks)
                callback(registration);

            return Task.CompletedTask;
        }

        public void SubscribeClientConnection(Action<ClientRegistration> callback)
        {
            lock (_callbacks)
                _callbacks.Add(callback);
        }
    }
}
