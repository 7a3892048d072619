using System.Net;

namespace LorviRio.MgmtTool.Api.Services.Discovery
{
    public class CommunicationOptions
    {
        public string BroadcastIPAddress { get => "255.255.255.255"; }

        // Default ip for all multicast services
        public string MulticastIPAddress { get => "239.255.255.250"; }

        public IPAddress MulticastIP { get => IPAddress.Parse(MulticastIPAddress); }

        public int DeviceDiscoveryPort { get; set; } = 50913;

        public int MulticastPort { get; set; } = 50000;

        public int DeviceDiscoveryTimeout { get; set; } = 2000;
    }
}
