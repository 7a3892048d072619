/*
 * Groups a UDP client, an endpoint and a list of devices so they can be passed around as one state
 * object.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Discovery
{
    public class UDPState
    {
        public UdpClient Client { get; set; }

        public List<Device> Devices { get; set; }

        public IPEndPoint EndPoint { get; set; }
    }
}
