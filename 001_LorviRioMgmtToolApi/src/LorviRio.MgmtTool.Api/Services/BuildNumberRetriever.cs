/*
 * Reads the build number from each device that GetTransisted2Online reports and stores it when the
 * device answers with a non-empty value. Init subscribes Handle_DeviceChanged. The handler filters
 * the batch with both optional flags false, unlike the other retrievers that use the defaults. It
 * then waits on DelayTask on a background task and queries the devices one after another under a
 * shared timeout.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services;

public class BuildNumberRetriever : StaticInfoRetriever.InfoRetrieverBase, IStaticInfoRetriever
{
    private readonly Commands _cmds;
    private readonly DeviceManagementConfig _options;

    public BuildNumberRetriever(ILogger<BuildNumberRetriever> logger,
        IDeviceService deviceService,
        IOptions<DeviceManagementConfig> options,
        Commands cmds) : base(deviceService, logger)
    {
        _cmds = cmds;
        _options = options.Value;
    }

    public void Init()
    {
        _deviceService.SubscribeDeviceChanges(nameof(BuildNumberRetriever), Handle_DeviceChanged);
    }


    private void Handle_DeviceChanged(IEnumerable<Models.DeviceChangedModel> changedModels)
    {
        var modifiedStateDevices = GetTransisted2Online(changedModels, false, false);
        if (!modifiedStateDevices.Any()) return;

        _ = Task.Run(async () =>
        {
            await DelayTask;

            // The source is created after the delay, so CommunicationTimeout covers only the
            // device reads, shared by every device in the batch. The finally block disposes it
            // whatever the outcome.
            var cts = new CancellationTokenSource(_options.CommunicationTimeout);
            try
            {
                foreach (var entry in modifiedStateDevices)
                {
                    // MutationCode is logged to show which change made the device qualify.
                    _logger.LogDebug("/S={serial} Receive BuildNr because of ({mutations}) ...", entry.Device.SerialNumber, entry.MutationCode.ToString());
                    var updateRequired = false;
                    // This writes into the entry's own device object, not into a copy as the other
                    // retrievers do.
                    var dev = entry.Device;
                    var tBuildNr = await _cmds.GetBuildNumber(cts.Token, dev);

                    // A null or empty answer leaves the stored build number unchanged.
                    if (!string.IsNullOrEmpty(tBuildNr))
                    {
                        updateRequired = true;
                        dev.BuildNumber = tBuildNr;
                        _logger.LogDebug($"BuildNumber retrieved for device <{dev.Key}/{dev.Address}> ({dev.BuildNumber})");
                    }

                    // The UpdateDevice task is discarded, so the loop moves to the next device
                    // without waiting. Model and IsRaucSupported are copied from the same object
                    // along with the build number.
                    if (updateRequired) _ = UpdateDevice(dev.SerialNumber, _ =>
                    {
                        _.BuildNumber = dev.BuildNumber;
                        _.Model = dev.Model;
                        _.IsRaucSupported = dev.IsRaucSupported;
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in BuildNumberRetriever");
            }
            finally
            {
                cts.Dispose();
            }
        });
    }
}
