/*
 * Restores one stored settings backup onto several devices in parallel. The backup is chosen from
 * this service's backups for the payload's device ID by matching FWVersion and Created exactly. It
 * is read once, and the same bytes go to every device. Each device gets its own task that sends
 * the restore command and then waits for a shutdown transition, adding one result to a shared
 * ConcurrentBag. Start returns after all tasks finish.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class RestoreSettingsProcessor(
    ILogger<RestoreSettingsProcessor> logger,
    IDeviceService deviceService,
    Commands cmds,
    IOptions<DeviceManagementConfig> options,
    IDeviceStateService deviceStateService,
    ISettingsFileService settingsFileService) : ActionProcessorBase(logger, deviceService, cmds, options), IRestoreSettingsProcessor
    {
        private readonly IDeviceStateService _deviceStateService = deviceStateService;

        /// <summary>
        /// The timeout constant is in seconds, so it is multiplied by 1000 to give milliseconds.
        /// </summary>
        public override int TotalTimeoutMilliseconds => LorviRio.MgmtTool.Shared.Const.TimeoutConst.SHUTDOWN_TIMEOUT_SECONDS * 1000;

        protected override async Task<List<ProcessorResult>> Start()
        {
            byte[] settingsData;
            // A concurrent bag is needed because the per-device tasks add results at the same
            // time. The returned list is therefore not in device order.
            var bag = new System.Collections.Concurrent.ConcurrentBag<ProcessorResult>();
            var tasks = new List<Task>();
            List<Device> devices = GetDevices();
            var payload = GetPayload<RestoreSettingsActionPayloadDto>();

            try
            {
                // only a backup this service holds is restored, never a path sent by the client
                var backup = settingsFileService.GetBackups(payload.SettingsFile.DeviceId)
                    .First(b => b.FWVersion == payload.SettingsFile.FWVersion && b.Created == payload.SettingsFile.Created);
                // If no backup matches, First throws. If the file cannot be read,
                // ReadAllBytesAsync throws. Either way, the catch marks every device failed and
                // requests Evaluate for each.
                settingsData = await File.ReadAllBytesAsync(backup.Path);
            }
            catch (Exception e)
            {
                var results = new List<ProcessorResult>();
                _logger.LogError(e, "Start: Failed to get settings data from file system");
                devices.ForEach(dev =>
                {
                    results.Add(ProcessorResult.Failed(dev.DeviceId, "Reading from file-system failed"));
                    _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                });

                return results;
            }

            foreach (var dev in devices)
            {
                // Each device runs on its own task sharing the same settingsData array, which the
                // tasks only read.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        var result = await _cmds.RestoreSystemSettings(_totalCancToken, dev,
                            settingsData, CBSystemRestoreAction.SettingsRestore);
                        if (result == CommResults.OK)
                        {
                            // When the restore succeeds, no Evaluate is requested here. A false
                            // return from the shutdown wait is reported as "Restart timeout".
                            var restart = await _deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken, false);
                            bag.Add(restart ? ProcessorResult.Succeded(dev.DeviceId) : ProcessorResult.Failed(dev.DeviceId, "Restart timeout"));
                            return; // this action needs more time (restart)
                        }
                        // Evaluate is requested only on the failure paths, so devices whose
                        // restore failed do not stay in their current state.
                        _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                        bag.Add(ProcessorResult.Failed(dev.DeviceId, "Restore-settings command failed"));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"Device <{dev?.SerialNumber}/{dev.Address}/{dev?.FWVersion}>. Unexpected exception occurred");
                        bag.Add(ProcessorResult.Failed(dev.DeviceId, e));
                        _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                    }
                });
                tasks.Add(task);
            }

            // Start waits for every task. Each task catches its own exceptions and records a
            // result, so the bag has one entry per device that reached a result.
            await Task.WhenAll(tasks);
            return bag.ToList();
        }
    }
}
