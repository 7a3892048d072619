/*
 * Listens passively on the DHCP server port for DHCPREQUEST messages. When the client MAC belongs
 * to a known device whose stored address differs from the requested one, it starts a manual
 * discovery of that device at the new address. ExecuteAsync binds the UDP socket and receives in a
 * loop, TryParseRequest extracts MAC and address from each datagram, and Rediscover runs unawaited
 * for each parsed request, waiting so the device can take its new address first. Nothing runs when
 * discovery is disabled at start or the port cannot be bound.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Discovery;

/// <summary>
/// Observes the DHCP requests of the network (it never answers them): when a known device asks for another address,
/// it is discovered at once on that address instead of waiting until the old one is given up.
/// </summary>
public class DhcpHostedService : BackgroundService
{
    /// <summary>
    /// Size of the fixed BOOTP header (236 bytes) plus the 4-byte magic cookie; options start at
    /// this offset.
    /// </summary>
    private const int DHCP_MIN_LENGTH = 240;
    private const byte DHCP_REQUEST = 3;
    private const int REDISCOVERY_DELAY_MS = 10000;

    private readonly ILogger<DhcpHostedService> _logger;
    private readonly IOptionsMonitor<DeviceManagementConfig> _config;
    private readonly CommunicationOptions _communicationOptions;
    private readonly IDeviceService _deviceService;
    private readonly IDeviceDiscovery _deviceDiscovery;

    public DhcpHostedService(ILogger<DhcpHostedService> logger, IOptionsMonitor<DeviceManagementConfig> config,
        IOptions<CommunicationOptions> communicationOptions, IDeviceService deviceService, IDeviceDiscovery deviceDiscovery)
    {
        _logger = logger;
        _config = config;
        _communicationOptions = communicationOptions.Value;
        _deviceService = deviceService;
        _deviceDiscovery = deviceDiscovery;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read once at start, so enabling discovery later does not start this service until the
        // host restarts.
        if (!_config.CurrentValue.DeviceDiscoveryEnabled)
            return;

        var address = string.IsNullOrEmpty(_communicationOptions.InterfaceIPAddress)
            ? IPAddress.Any
            : IPAddress.Parse(_communicationOptions.InterfaceIPAddress);

        UdpClient client;
        try
        {
            client = new UdpClient();
            // ReuseAddress allows binding even when another socket, such as a local DHCP server,
            // already uses the port.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(address, _communicationOptions.DhcpServerPort));
        }
        catch (SocketException ex)
        {
            _logger.LogInformation("DHCP requests are not observed ({address}:{port}): {message}", address, _communicationOptions.DhcpServerPort, ex.Message);
            return;
        }

        using (client)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var rs = await client.ReceiveAsync(stoppingToken);
                    // Not awaited, so receiving continues during the rediscovery delay; Rediscover
                    // catches its own exceptions.
                    if (TryParseRequest(rs.Buffer, out var mac, out var requestedIp))
                        _ = Rediscover(mac, requestedIp, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Cannot receive DHCP messages");
                }
            }
        }
    }

    /// <summary>
    /// Client MAC address and requested address (option 50, else ciaddr) of a DHCPREQUEST
    /// </summary>
    private static bool TryParseRequest(byte[] data, out string mac, out string requestedIp)
    {
        mac = requestedIp = null;
        // BOOTREQUEST with ethernet address and magic cookie
        if (data.Length < DHCP_MIN_LENGTH || data[0] != 1 || data[2] != 6 || data[236] != 99 || data[237] != 130 || data[238] != 83 || data[239] != 99)
            return false;

        byte messageType = 0;
        var ip = new IPAddress(data.AsSpan(12, 4));
        // Options are tag, length, value until the end tag 255, and tag 0 is a single pad byte. An
        // option whose length runs past the buffer stops the walk and keeps what was read so far.
        for (int i = DHCP_MIN_LENGTH; i < data.Length && data[i] != 255;)
        {
            if (data[i] == 0)
            {
                i++;
                continue;
            }
            if (i + 1 >= data.Length || i + 2 + data[i + 1] > data.Length)
                break;

            var length = data[i + 1];
            // Option 53 carries the DHCP message type; 3 is DHCPREQUEST.
            if (data[i] == 53 && length == 1)
                messageType = data[i + 2];
            else if (data[i] == 50 && length == 4)
                ip = new IPAddress(data.AsSpan(i + 2, 4));
            i += 2 + length;
        }

        // Other message types, such as DHCPDISCOVER (1), and requests with neither ciaddr nor
        // option 50 are ignored.
        if (messageType != DHCP_REQUEST || ip.Equals(IPAddress.Any))
            return false;

        // chaddr starts at offset 28; its six bytes become uppercase hex pairs joined by colons,
        // e.g. 00:1A:2B:3C:4D:5E.
        mac = string.Join(":", data.Skip(28).Take(6).Select(b => b.ToString("X2")));
        requestedIp = ip.ToString();
        return true;
    }

    /// <summary>
    /// Device MACs written with dashes are compared after converting them to colons, ignoring case.
    /// </summary>
    private static bool IsMac(string deviceMac, string mac) =>
        !string.IsNullOrEmpty(deviceMac) && deviceMac.Replace("-", ":").Equals(mac, StringComparison.InvariantCultureIgnoreCase);

    private async Task Rediscover(string mac, string requestedIp, CancellationToken cancellationToken)
    {
        try
        {
            // Hub-connected devices are skipped, and the first device with any matching MAC
            // (first, second or WLAN) is used.
            var device = _deviceService.GetUnfiltered(d => !d.IsMgmtHubDevice && (IsMac(d.Mac1, mac) || IsMac(d.Mac2, mac) || IsMac(d.MacWlan, mac)), DeviceReadOptions.ReadOnly)
                .FirstOrDefault();
            // Nothing to do when no device matches or it already has the requested address.
            if (device == null || device.Address == requestedIp)
                return;

            _logger.LogInformation(device.LOG_FORMAT + " Requests address {requestedIp} by DHCP", device.SerialNumber, device.Address, device.Description, requestedIp);

            // the device needs its address before it answers
            await Task.Delay(REDISCOVERY_DELAY_MS, cancellationToken);
            var found = await _deviceDiscovery.DiscoverManually(requestedIp);
            // A null result or a different serial number is only logged.
            if (found?.SerialNumber != device.SerialNumber)
                _logger.LogInformation(device.LOG_FORMAT + " Not found on {requestedIp}", device.SerialNumber, device.Address, device.Description, requestedIp);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Rediscovery of {mac} on {requestedIp} failed", mac, requestedIp);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
