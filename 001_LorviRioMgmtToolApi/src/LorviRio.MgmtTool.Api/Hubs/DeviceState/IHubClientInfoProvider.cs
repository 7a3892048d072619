using System;
using System.Threading.Tasks;

namespace LorviRio.MgmtTool.Api.Hubs.DeviceState
{
    public interface IHubClientInfoProvider
    {
        ///<summary>
        /// Invoked when a client connected to the webapp hub and provided it's device id
        /// </summary>
        Task OnClientConnected(ClientRegistration registration);

        /// <summary>
        /// Registers a callback that receives a ClientRegistration, the same type OnClientConnected
        /// takes.
        /// </summary>
        void SubscribeClientConnection(Action<ClientRegistration> callback);
    }
}
