/*
 * Keeps the stored IsHdmiAutoOff flag in line with what each device reports. Init subscribes
 * Handle_DeviceChanged. When a batch has devices passing GetTransisted2Online, a background task
 * waits on DelayTask. It then reads the setting of each device whose IsCB is true and that
 * SupportsHdmiAutoOff. UpdateDevice is called only when the reported flag differs from the stored
 * one.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services;

public class HdmiAutoOffRetriever : StaticInfoRetriever.InfoRetrieverBase, IStaticInfoRetriever
{
    private readonly Commands _cmds;
    private readonly DeviceManagementConfig _options;
    protected override int DelayTime => 3000;

    public HdmiAutoOffRetriever(ILogger<HdmiAutoOffRetriever> logger, 
        IDeviceService deviceService,
        Commands cmds,
        IOptions<DeviceManagementConfig> options) : base(deviceService, logger)
    {
        _cmds = cmds;
        _options = options.Value;
    }


    public void Init()
    {
        _deviceService.SubscribeDeviceChanges(nameof(HdmiAutoOffRetriever), Handle_DeviceChanged);
    }

    private void Handle_DeviceChanged(IEnumerable<Models.DeviceChangedModel> changedModels)
    {
        var modifiedStateDevices = GetTransisted2Online(changedModels);
        if (!modifiedStateDevices.Any()) return;

        _ = Task.Run(async () =>
        {
            await DelayTask;

            try
            {
                // A single token covers the whole loop, so the timeout bounds all reads together.
                // It is disposed when the task leaves the try block.
                using var cts = new CancellationTokenSource(_options.CommunicationTimeout);
                {
                    foreach (var entry in modifiedStateDevices)
                    {
                        var org = entry.Device;
                        if (org.IsCB && org.SupportsHdmiAutoOff())
                        {
                            // The work is done on a copy. The stored device changes only through
                            // the UpdateDevice callback.
                            var dev = org.ClonePrimitives<Device>();

                            var hdmiAutoOff = await DetectHdmiAutoOff(cts.Token, dev);

                            // Only CBHdmiAutoOff_on maps to true. Any other value, including the
                            // fallback after a failed read, maps to false.
                            var res = hdmiAutoOff == CBHdmiAutoOff.CBHdmiAutoOff_on;
                            if (dev.IsHdmiAutoOff != res)
                            {
                                dev.IsHdmiAutoOff = res;
                                // The returned task is not awaited, so the loop continues to the
                                // next device at once.
                                UpdateDevice(dev.SerialNumber, _ => _.IsHdmiAutoOff = dev.IsHdmiAutoOff);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in HdmiAutoOffRetriever");
            }
        });
    }

    private async Task<CBHdmiAutoOff> DetectHdmiAutoOff(CancellationToken cancellationToken, Device dev)
    {
        var readRes = await _cmds.GetCBHdmiAutoOff(cancellationToken, dev, true);
        if (readRes.CommResult == CommResults.None) return readRes.Value;

        // A failed read is treated as off, so a communication error turns a stored true flag into
        // false.
        return CBHdmiAutoOff.CBHdmiAutoOff_off;
    }
}
