using System.Net;

namespace LorviRio.MgmtTool.Api.Services.Discovery
{
    public class CommunicationOptions
    {
        public string BroadcastIPAddress { get; set; } = "255.255.255.255";

        // Default ip for all multicast services
        public string MulticastIPAddress { get; set; } = "239.255.255.250";

        /// <summary>
        /// The string is parsed on every access, so an invalid address throws a FormatException
        /// here rather than at startup.
        /// </summary>
        public IPAddress MulticastIP { get => IPAddress.Parse(MulticastIPAddress); }

        /// <summary>
        /// Broadcast listeners bind to this port, and broadcast and direct probes are sent to it.
        /// </summary>
        public int DeviceDiscoveryPort { get; set; } = 50913;

        public int MulticastPort { get; set; } = 50000;

        public int DeviceDiscoveryTimeout { get; set; } = 2000;

        // Local IPv4 address (loopback allowed) to discover on; empty: every IPv4 interface that is up, loopback excluded
        public string InterfaceIPAddress { get; set; } = "";

        // Port on which DHCP messages of devices are observed
        public int DhcpServerPort { get; set; } = 67;
    }
}
