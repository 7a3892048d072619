/*
 * A fixed HTTP proxy: hosts that resolve to private IPv4 addresses go direct, and everything else
 * goes through the configured address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using LorviRio.MgmtTool.Api.Helpers;

namespace LorviRio.MgmtTool.Api.Net
{
    /// <summary>
    /// Custom WebProxy (Credentials and Bypass) for MgmtTool
    /// </summary>
    public class MtWebProxy : IWebProxy
    {
        private readonly string _ip;
        private readonly int _port;

        /// <summary>
        /// Starts from the platform's default proxy credentials; CommunicationFactory replaces them
        /// in both of its branches.
        /// </summary>
        public ICredentials Credentials { get; set; } = HttpClient.DefaultProxy.Credentials;

        public MtWebProxy(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public Uri GetProxy(Uri destination)
        {
            // This needs to be a HTTP Proxy, no SOCKS Proxy. Else the frontend can't connect to devices
            return new Uri($"http://{_ip}:{_port}");
        }

        /// <summary>
        /// A DNS failure, no IPv4 address, or no address that NetworkHelper.IsPrivate accepts sends
        /// the request through the proxy. One accepted IPv4 address among several is enough to
        /// bypass.
        /// </summary>
        public bool IsBypassed(Uri host)
        {
            IPAddress[] resolvedHost;
            try
            {
                resolvedHost = Dns.GetHostAddresses(host.Host);
            }
            catch (SocketException)
            {
                return false;
            }
            if (resolvedHost == null)
                return false;

            var addresses = resolvedHost.Where(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (!addresses.Any())
                return false;

            return addresses.Any(x => NetworkHelper.IsPrivate(x.ToString()));

        }
    }
}
