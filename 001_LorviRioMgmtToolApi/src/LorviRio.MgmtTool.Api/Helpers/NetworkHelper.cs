/*
 * Gathers small IPv4 utilities. They convert addresses and MAC strings between text, bytes and
 * integers, and find the local address to use toward a host. They also list interfaces as
 * UDPInterfaceItem entries and build Wake-on-LAN magic packets. The methods keep no shared state,
 * and those that enumerate network interfaces do so on every call, so they reflect the host's
 * current adapter state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Linq;
using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Api.Services.Discovery;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class NetworkHelper
    {
        public static string Ip2Str(byte[] ip)
        {
            return string.Join('.', ip.Select(x => x.ToString()));
        }

        public static byte[] Mac2Array(String mac)
        {
            return StringToByteArray(mac.Replace(":", ""));
        }

        /// <summary>
        /// Reads two hex digits per byte from even offsets: "A1B2" gives {0xA1, 0xB2}. An odd
        /// length makes the last Substring throw, and a non-hex digit makes Convert.ToByte throw
        /// FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static string UintToIPStr(uint address)
        {
            byte[] array = new byte[4];

            Span<byte> span = new Span<byte>(array);

            BinaryPrimitives.WriteUInt32BigEndian(span, address);
            return String.Join('.', array);
        }

        public static string IntToIPStr(int address)
        {
            byte[] array = new byte[4];

            Span<byte> span = new Span<byte>(array);

            BinaryPrimitives.WriteInt32BigEndian(span, address);
            return String.Join('.', array);
        }

        public static uint IPStrToUint(string address)
        {
            byte[] array = new byte[4];
            String[] parts = address.Split(".");

            for (int i = 0; i < array.Length; i++)
            {
                array[i] = byte.Parse(parts[i]);
            }

            var res = BinaryPrimitives.ReadUInt32BigEndian(array);
            return res;
        }

        public static string SplitIP(String ip)
        {
            if(!string.IsNullOrEmpty(ip) && ip.Contains(":")) 
            { 
                var splits = ip.Split(':');
                ip = splits.FirstOrDefault(x => IPAddress.TryParse(x, out IPAddress _));
            }
            return ip;
        }

        /// <summary>
        /// Includes loopback; Distinct drops an address that several interfaces report.
        /// </summary>
        public static List<IPAddress> GetLocalIPs()
        {
            var list = new List<IPAddress>();
            var interfaceList = NetworkInterface.GetAllNetworkInterfaces().Where(c => c.OperationalStatus == OperationalStatus.Up);
            foreach (var item in interfaceList)
            {
                if (item != null)
                {
                    var ipProps = item.GetIPProperties();
                    if (ipProps != null)
                    {
                        list.AddRange(ipProps.UnicastAddresses.Where(c => c.Address.AddressFamily == AddressFamily.InterNetwork).Select(c => c.Address));
                    }
                }

            }
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Connecting a datagram socket sends no packet; it only makes the OS choose a route and
        /// bind a local endpoint, whose address is the one used toward desiredIP. Connect throws
        /// when the host can't be resolved or no route exists, which TryGetBestLocalIPAddress
        /// relies on.
        /// </summary>
        public static IPAddress GetUsedIPAddress(string desiredIP)
        {
            IPAddress result=null;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect(desiredIP, 50913);
                if(socket.LocalEndPoint is IPEndPoint endPoint)
                {
                    result = endPoint.Address;
                }
            }
            return result;
        }
        /// <summary>
        /// Prefers the route-based address. On any exception it falls back to the first IPv4
        /// address of the first up, non-loopback interface, and the fallback decides the return
        /// value; the first path returns true as soon as GetUsedIPAddress returns.
        /// </summary>
        public static bool TryGetBestLocalIPAddress(string desiredIP, out IPAddress rs)
        {
            try
            {
                rs = GetUsedIPAddress(desiredIP);
                return true;
            }
            catch (Exception)
            {
            }
            rs = GetLocalIPAddress();
            return rs != null;
        }

        public static bool IsValidIp(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                return false;
            }
            string pattern = @"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$";
            return Regex.IsMatch(hostname, pattern);
        }
        /// <summary>
        /// Walks up, non-loopback interfaces in enumeration order and keeps the first IPv4 address
        /// seen as the fallback. When desiredIP has a valid shape and equals an address's text
        /// exactly, that address is returned at once.
        /// </summary>
        public static IPAddress GetLocalIPAddress(string desiredIP=null)
        {
            bool preferedIsValid = IsValidIp(desiredIP);
            IPAddress result=null;
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType!= NetworkInterfaceType.Loopback)
                {
                    IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

                    foreach (UnicastIPAddressInformation ipInfo in ipProperties.UnicastAddresses)
                    {
                        if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if(result == null)
                            {
                                result = ipInfo.Address;
                            }
                            if (preferedIsValid && desiredIP == ipInfo.Address.ToString())
                            {
                                return ipInfo.Address;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <param name="interfaceAddress">Only the interface with this IPv4 address (loopback allowed); empty: the first IPv4 address of every interface that is up, except loopback</param>
        public static List<UDPInterfaceItem> GetInterfaces(string interfaceAddress = null)
        {
            var interfaces = new Dictionary<IPAddress, UDPInterfaceItem>();

            try
            {
                var infs = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var inf in infs)
                {
                    if (inf.Supports(NetworkInterfaceComponent.IPv4) && inf.OperationalStatus == OperationalStatus.Up)
                    {
                        
                        var props = inf.GetIPProperties();
                        var ips = props.UnicastAddresses;

                        foreach (var ip in ips)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // With a filter, continue keeps scanning every address, so a match
                                // is found wherever it sits in an interface's list.
                                if (!string.IsNullOrEmpty(interfaceAddress))
                                {
                                    if (ip.Address.ToString() == interfaceAddress)
                                        interfaces.TryAdd(ip.Address, new UDPInterfaceItem(ip, inf));
                                    continue;
                                }
                                if (ip.Address.Equals(IPAddress.Parse("127.0.0.1")))
                                {
                                    break; //skip loopback address
                                }
                                if (interfaces.ContainsKey(ip.Address))
                                {
                                    break;
                                }
                                interfaces.Add(ip.Address, new UDPInterfaceItem(ip, inf));
                                break; //add only first address
                            }
                        }
                    }
                }
                return interfaces.Values.ToList();
            }
            catch (Exception)
            {
                // Any failure while enumerating returns null rather than an empty list, so callers
                // must handle both.
                return null;
            }
        }

        /// <summary>
        /// Builds the 102-byte Wake-on-LAN magic packet: six 0xFF bytes, then the first six bytes
        /// of mac repeated 16 times at offsets 6, 12, up to 96. A mac shorter than six bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static byte[] CreateMagicPacket(byte[] mac)
        {
            byte[] packet = new byte[17 * 6];

            for (int i = 0; i < 6; i++)
                packet[i] = 0xff;

            for (int i = 1; i <= 16; i++)
                for (int j = 0; j < 6; j++)
                    packet[i * 6 + j] = mac[j];

            return packet;
        }

        public static bool IsPrivate(string ipAddress)
        {
            int[] ipParts = ipAddress.Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(s => int.Parse(s))
                                               .ToArray();

            // in private ip range
            if (ipParts[0] == 10 ||
                (ipParts[0] == 192 && ipParts[1] == 168) ||
                (ipParts[0] == 172 && (ipParts[1] >= 16 && ipParts[1] <= 31)))
            {
                return true;
            }

            // IP Address is probably public.
            // This doesn't catch some VPN ranges like OpenVPN and Hamachi.
            return false;
        }


        public static bool IsValidIp(IPAddress ipAddress)
        {
          
            if (IPAddress.Parse("0.0.0.0").Equals(ipAddress)) { 
                return false;
            }
            return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        }
    }
}
