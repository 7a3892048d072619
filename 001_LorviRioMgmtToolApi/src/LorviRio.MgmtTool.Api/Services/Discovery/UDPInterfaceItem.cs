/*
 * Holds one unicast address of a local network interface together with that interface, exposing
 * the interface's name and printing only the address.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

public class UDPInterfaceItem
{
    private readonly NetworkInterface _networkInterface;

    public string InterfaceName => _networkInterface.Name;

    public UDPInterfaceItem(UnicastIPAddressInformation info, NetworkInterface networkInterface)
    {
        Address = info.Address;
        _networkInterface = networkInterface;
    }

    public IPAddress Address { get; private set; }

    public override string ToString()
    {
        return $"{Address}";
    }
}
