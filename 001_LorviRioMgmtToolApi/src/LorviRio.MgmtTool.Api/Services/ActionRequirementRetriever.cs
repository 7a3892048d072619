/*
 * Keeps the RegionalSettings bit of a device's ActionRequirement in step with whether its WLAN
 * region is set. Init registers Handle_DeviceChanged with the device service. For each batch, the
 * handler keeps the devices that GetTransisted2Online returns. It then waits on DelayTask on a
 * background task and queries the region of each device whose IsCB is true. It writes the flag
 * back through UpdateDevice only when the detected value differs from the stored bit.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services;

public class ActionRequirementRetriever : StaticInfoRetriever.InfoRetrieverBase, IStaticInfoRetriever
{
    private readonly Commands _cmds;
    private readonly DeviceManagementConfig _options;
    protected override int DelayTime => 2000;

    public ActionRequirementRetriever(ILogger<ActionRequirementRetriever> logger, 
        IDeviceService deviceService,
        Commands cmds,
        IOptions<DeviceManagementConfig> options) : base(deviceService, logger)
    {
        _cmds = cmds;
        _options = options.Value;
    }


    public void Init()
    {
        // Nothing is processed until this runs. The class name is passed as the subscription's
        // name.
        _deviceService.SubscribeDeviceChanges(nameof(ActionRequirementRetriever), Handle_DeviceChanged);
    }

    private void Handle_DeviceChanged(IEnumerable<Models.DeviceChangedModel> changedModels)
    {
        var modifiedStateDevices = GetTransisted2Online(changedModels);
        if (!modifiedStateDevices.Any()) return;

        // The event callback returns at once without waiting. Any exception inside the task is
        // caught and logged below, not passed back to the device service.
        _ = Task.Run(async () =>
        {
            await DelayTask;

            try
            {
                // One token source serves the whole batch, so CommunicationTimeout bounds all
                // devices in the loop together, not each one. Once it expires, later reads get an
                // already cancelled token.
                using var cts = new CancellationTokenSource(_options.CommunicationTimeout);
                foreach (var entry in modifiedStateDevices)
                {
                    if (entry.Device.IsCB)
                    {
                        // The requirement is computed on the value returned by ClonePrimitives.
                        // The stored device changes only through the UpdateDevice callback below.
                        var dev = entry.Device.ClonePrimitives<Device>();
                        var requirementsChanged = false;
                        var regionalSettingsRequirementTask =
                            DetectSetRegionalSettingsRequirement(cts.Token, dev);

                        // With a single task this is just a wait for the detection. Result is read
                        // only after it has completed.
                        await Task.WhenAll(regionalSettingsRequirementTask);

                        // Only the RegionalSettings bit is compared. Example: the stored flags
                        // hold RegionalSettings and detection returns None, so the two differ, the
                        // bit is cleared and an update is sent. If both agree, nothing is written.
                        if ((dev.ActionRequirement & DeviceActionRequirement.RegionalSettings) !=
                            regionalSettingsRequirementTask.Result)
                        {
                            if (regionalSettingsRequirementTask.Result == DeviceActionRequirement.None)
                            {
                                dev.ActionRequirement &= ~DeviceActionRequirement.RegionalSettings;
                                _logger.LogInformation("Device <{key}>, WLANRegion has been set", dev.Key);
                            }
                            else
                            {
                                dev.ActionRequirement |= DeviceActionRequirement.RegionalSettings;
                                _logger.LogInformation("Device <{key}>, WLANRegion needs to be defined", dev.Key);
                            }

                            requirementsChanged = true;
                        }

                        // Only ActionRequirement is copied onto the stored device, with all its
                        // other bits as held in the copy.
                        if (requirementsChanged) await UpdateDevice(dev.SerialNumber,
                            _ => _.ActionRequirement = dev.ActionRequirement);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ActionRequirementRetriever");
            }
        });
    }

    private async Task<DeviceActionRequirement> DetectSetRegionalSettingsRequirement(CancellationToken cancellationToken, Device dev)
    {
        // If FWHelper says the firmware needs no WLAN region, the requirement is never raised.
        if (!Helpers.FWHelper.NeedsWlanRegion(dev))
        {
            return DeviceActionRequirement.None;
        }

        var readRes = await _cmds.GetWPCAdjustmentWLANRegion(cancellationToken, dev);
        if (readRes.CommResult == CommResults.None)
        {
            // A successfully read region of 0 means not set. Any other value counts as set.
            return readRes.Value == 0 
                ? DeviceActionRequirement.RegionalSettings 
                : DeviceActionRequirement.None;
        }

        // A failed read also yields None, so a communication error clears a previously set flag.
        return DeviceActionRequirement.None;
    }
}
