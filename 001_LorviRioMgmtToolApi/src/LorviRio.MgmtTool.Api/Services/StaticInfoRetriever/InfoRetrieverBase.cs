/*
 * Base for background retrievers that react to device changes: it narrows change batches to
 * devices that have just come online and runs device updates through the device service without
 * letting exceptions escape.
 */
using System.Collections.Generic;

using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Services.StaticInfoRetriever;

public abstract class InfoRetrieverBase : MtBaseService
{
    protected readonly IDeviceService _deviceService;

    protected virtual int DelayTime => 1500;

    protected InfoRetrieverBase(IDeviceService deviceService, ILogger logger)
        : base(logger)
    {
        _deviceService = deviceService;
    }

    /// <summary>
    /// Each read starts a fresh Task.Delay of DelayTime milliseconds, so a subclass changes the
    /// wait by overriding DelayTime.
    /// </summary>
    protected virtual Task DelayTask => Task.Delay(DelayTime);

    protected List<DeviceChangedModel> GetTransisted2Online(IEnumerable<DeviceChangedModel> changedModels, bool ignoreHubDevices = false, bool ignoreStandbyDevices = false)
    {
        // A model qualifies when its mutation code has the Added or StateChanged bit set and the
        // device is now Online; the flags optionally drop hub-connected devices and devices in
        // Standby.
        var modifiedStateDevices = changedModels.Where(x =>
            (x.MutationCode & (DeviceMutationCode.Added | DeviceMutationCode.StateChanged)) > 0 && x.Device.CurrentStates.ConnectionState == ConnectionState.Online)
            .Where(x => !ignoreHubDevices || !_deviceService.IsConnectedToHub(x.Device.DeviceId))
            .Where(x => !ignoreStandbyDevices || x.Device.CurrentStates.OperatingState != OperatingState.Standby)
            .ToList();
        return modifiedStateDevices;
    }

    protected delegate void UpdateDeviceProperties(Dal.Models.Device cachedDevice, Dal.Models.Device updatedDevice);

    protected Task UpdateDevice(string serialNumber, Action<Dal.Models.Device> updateAction)
    {
        // Runs on the thread pool and logs any failure, so the returned task completes normally
        // even when the update throws.
        return Task.Run(async () =>
        {
            try
            {
                await _deviceService.UpdateFlatDeviceAsync(serialNumber, updateAction);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "/S={serial} Unexpected error updating device", serialNumber);
            }
        });
    }
}
