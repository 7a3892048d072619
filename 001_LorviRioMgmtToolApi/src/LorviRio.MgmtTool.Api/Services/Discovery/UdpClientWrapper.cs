/*
 * Bundles a UDP client with the local interface address it serves, the discovery method, a remote
 * address and a listener task.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public class UdpClientWrapper
{
    public UdpClientWrapper(UdpClient client, IPAddress nwInterfaceAddress, DiscoveryMethod method)
    {
        Client = client;
        AddressOfNetworkInterface = nwInterfaceAddress;
        Method = method;
    }

    public UdpClient Client { get; set; }

    public DiscoveryMethod Method { get; private set; }

    public IPAddress AddressOfNetworkInterface { get; set; }

    public IPAddress AddressOfRemoteEndpoint { get; set; }

    public Task ListenerTask { get; set; }

    /// <summary>
    /// Closing is best effort: a null client is skipped and any exception from Close is swallowed,
    /// so Cleanup never throws.
    /// </summary>
    public void Cleanup()
    {
        if(Client == null)
            return;

        try
        {
            Client.Close();
        }
        catch (Exception)
        {
        }
    }
}
