/*
 * Fills in the WLAN IP for devices that cannot report it themselves. It subscribes to
 * device-change batches and keeps devices that have just come online and are not in standby. Each
 * kept device must also lack push support for the WLAN IP, be a management-hub CB device and have
 * no LAN 1 IP. After a delay it queries each kept device's WLAN address in parallel and stores the
 * address when it differs from the cached value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;

using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.StaticInfoRetriever;

public class WlanIpRetriever : InfoRetrieverBase, IStaticInfoRetriever
{
    private readonly Commands _cmds;
    private readonly DeviceManagementConfig _options;

    public WlanIpRetriever(IDeviceService deviceService, ILogger<WlanIpRetriever> logger, Commands cmds, IOptions<DeviceManagementConfig> options)
        : base(deviceService, logger)
    {
        _cmds = cmds;
        _options = options.Value;
    }

    /// <summary>
    /// Replaces the base 1500 ms, so queries start 3.5 seconds after the change batch arrives.
    /// </summary>
    protected override int DelayTime => 3500;

    public void Init()
    {
        _deviceService.SubscribeDeviceChanges(nameof(WlanIpRetriever), Handle_DeviceChanged);
    }

    void Handle_DeviceChanged(IEnumerable<DeviceChangedModel> changedModels)
    {
        // Hub-connected devices are kept here; only standby devices are dropped.
        var modifiedStateDevices = GetTransisted2Online(changedModels, ignoreStandbyDevices: true);

        // check Wlan IP if device cannot push WLAN IP automatically
        modifiedStateDevices = modifiedStateDevices.Where(x => !FWHelper.SupportsWlanIpAsPush(x.Device) && x.Device.IsMgmtHubDevice && x.Device.IsCB && string.IsNullOrEmpty(x.Device.IpLan1)).ToList();

        if (!modifiedStateDevices.Any())
        {
            return;
        }

        // Fire-and-forget, so the change callback returns at once and failures are only logged.
        Task.Run(async () =>
        {
            await DelayTask;

            try
            {
                using var timeoutTokenSource = new CancellationTokenSource(_options.CommunicationTimeout);
                List<Task> tasks = new List<Task>();
                foreach (var item in modifiedStateDevices)
                {
                    tasks.Add(UpdateWlan(item.Device));
                }
                // UpdateWlan catches its own exceptions, so one failing device neither stops the
                // others nor faults WhenAll.
                await Task.WhenAll(tasks);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Unexpected error in WlanIpRetriever");
            }
        });
    }

    private async Task UpdateWlan(Device device)
    {
        try
        {
            _logger.LogTrace("/S={serial} Receive WLAN Status + IP ...", device.SerialNumber);

            // Each device gets its own CommunicationTimeout window, starting just before its
            // query.
            var timeoutTokenSource = new CancellationTokenSource(_options.CommunicationTimeout);

            var result = await _cmds.GetCBIpAddress(timeoutTokenSource.Token, device, CBInterfaceType.Wlan);
            if (result.CommResult == CommResults.OK)
            {
                // A reply that is not a valid IP becomes null, so a device that had a WLAN IP gets
                // it cleared.
                var ipStr = NetworkHelper.IsValidIp(result.Value) ? result.Value.ToString() : null;
                // Compared with the device object from the change batch; only a difference
                // triggers a write through UpdateDevice.
                if (ipStr != device.IpWlan)
                {
                    _logger.LogInformation("/S={serial} Change WLAN IP from <{oldIp}> to <{newIp}>", device.SerialNumber, device.IpWlan, ipStr);
                    UpdateDevice(device.SerialNumber, dev =>
                    {
                        dev.IpWlan = ipStr;
                    });
                }
                else
                {
                    _logger.LogTrace("/S={serial} Receive WLAN IP address DONE without change", device.SerialNumber);
                }
            }
            else
            {
                _logger.LogWarning("/S={serial} Cannot poll WLAN-IP. CommResult: {result}", device.SerialNumber, result.CommResult);
            }
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "/S={serial} Unexpected error", device.SerialNumber);
        }
    }
}
