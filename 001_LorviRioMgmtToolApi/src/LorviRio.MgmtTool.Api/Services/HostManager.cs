/*
 * Works out the base URL a device should use to reach this server. A configured HostingUrl always
 * wins. Next, the URL that a connected device reported over the WebSocket is tried. Failing that,
 * the URL is built from the local IP address used toward the device's address, plus the configured
 * scheme and port.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services;

public class HostManager : MtBaseService, IHostManager
{
	private readonly IOptionsMonitor<HostingConfig> _hostingConfig;
	private readonly IServiceScopeFactory _serviceScopeFactory;

	public HostManager(ILogger<HostManager> logger, IOptionsMonitor<HostingConfig> hostingConfig, IServiceScopeFactory serviceScopeFactory) : base(logger)
	{
		_hostingConfig = hostingConfig;
		_serviceScopeFactory = serviceScopeFactory;
	}

	public string GetHost(Device device)
	{
        string host = _hostingConfig.CurrentValue.HostingUrl;

        if (!string.IsNullOrEmpty(host))
        {
            return host;
        }

        // The IWebSocketConnectionManager is resolved from a fresh scope, which is disposed once
        // the lookup ends.
        using (IServiceScope scope = _serviceScopeFactory.CreateScope())
        {
            IWebSocketConnectionManager webSocketManager = scope.ServiceProvider.GetRequiredService<IWebSocketConnectionManager>();

            // Only a connected device is asked. For a device that is not connected, host keeps the
            // null or empty config value, and the next step builds it.
            if (webSocketManager.IsDeviceConnected(device.DeviceId) && !webSocketManager.TryGetVLinkProUrl(device.DeviceId, out host))
            {
                _logger.LogWarning("/S={serial} No host from webSocketManager available", device.SerialNumber);
            }
        }

        if (string.IsNullOrEmpty(host))
        {
            var optionalProtocol = _hostingConfig.CurrentValue.UseHttps ? "https" : "http";
            var findLocalIpAddress = NetworkHelper.GetUsedIPAddress(device.Address);
            if (findLocalIpAddress == null) 
            {
                _logger.LogWarning("/S={serial} No url available for device", device.DeviceId);
                // Without a local address there is no way to form a URL, so the caller gets an
                // exception instead of a partial host.
                throw new ArgumentException($"Cannot find any local IP address for devices IP '{device.Address}'");
            }

            host = $"{optionalProtocol}://{findLocalIpAddress}:{_hostingConfig.CurrentValue.CurrentPort}";
        }

        return host;
	}
}
