/*
 * Renames devices in parallel using one payload that holds the new name and a flag for awaiting a
 * restart. CB devices receive the name through a box-name command followed by a shutdown state
 * transition, which is awaited only when the payload asks for it. VZ1 and VZ2 devices use their
 * own description commands and have no restart step. Whatever the outcome, the finally block asks
 * the state service to evaluate each device right away.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class RenameDeviceProcessor : ActionProcessorBase, IRenameDeviceProcessor
{
    #region Variables

    private readonly IDeviceStateService _deviceStateService;

    #endregion

    public RenameDeviceProcessor(ILogger<RenameDeviceProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options,
        IDeviceStateService deviceStateService)
        : base(logger, deviceService, cmds, options)
    {
        _deviceStateService = deviceStateService;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        // Read once and shared by all device tasks, so every device in the batch gets the same
        // name and restart flag.
        var payload = GetPayload<RenameDeviceActionPayloadDto>();
        var results = await Task.WhenAll(GetDevices().Select(dev => RenameDevice(dev, payload.NewName, payload.AwaitRestartAsync)));
        return results.ToList();
    }

    private async Task<ProcessorResult> RenameDevice(Dal.Models.Device dev, string newName, bool awaitRestart)
    {
        try
        {
            // CB is checked first, so a device flagged as both CB and VZ is renamed as CB.
            if (dev.IsCB)
                return await TryRenameCB(dev, newName, awaitRestart);
            if (dev.IsVZ1 || dev.IsVZ2)
                return await TryRenameVZ(dev, newName);
            return ProcessorResult.Failed(dev.DeviceId, "Renaming not supported for device-type");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to rename device <{dev.Address}> from <{dev.Description}> to <{newName}>");
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
        finally
        {
            _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev); //evaluate immediately, not waiting for next interval
        }
    }

    private async Task<ProcessorResult> TryRenameCB(Dal.Models.Device dev, string newName, bool awaitRestart)
    {
        // Captured before the command, for log messages only.
        var oldName = dev.Description;
        var commRes = await _cmds.SetCBBoxname(_totalCancToken, dev, newName);
        if (commRes == CommResults.OK)
        {
            _logger.LogWarning($"Successfully renamed device <{dev.Address}> from <{oldName}> to <{newName}>");
            // Without awaitRestart, success is reported as soon as the box-name command returns
            // OK.
            if (awaitRestart)
            {
                //can continue after device went offline (treated as end off process)
                var restartSuccess = await _deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken);
                // False means the device did not go offline before the token ended, even though
                // the rename command itself succeeded.
                if (restartSuccess)
                    return ProcessorResult.Succeded(dev.DeviceId);
                return ProcessorResult.Failed(dev.DeviceId, "Restart-timeout expired");
            }
            // The returned task is discarded, so its outcome, including any exception, never
            // reaches RenameDevice's catch. RenameDevice's finally then requests Evaluate while
            // the shutdown wait may still be running.
            _deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken); //no await, treated as success immediately
            return ProcessorResult.Succeded(dev.DeviceId);
        }
        _logger.LogWarning($"Failed to rename device <{dev.Address}> from <{oldName}> to <{newName}>");
        return ProcessorResult.Failed(dev.DeviceId, "Setting box-name command failed");
    }

    private async Task<ProcessorResult> TryRenameVZ(Dal.Models.Device dev, string newName)
    {
        var oldName = dev.Description;
        // VZ1 uses SetVZDescription; every other device reaching this point is VZ2 and uses
        // SetVZ2Description.
        var commRes = dev.IsVZ1
            ? await _cmds.SetVZDescription(_totalCancToken, dev, newName)
            : await _cmds.SetVZ2Description(_totalCancToken, dev, newName);
        if (commRes == CommResults.OK)
        {
            _logger.LogWarning($"Successfully renamed device <{dev.Address}> from <{oldName}> to <{newName}>");
            return ProcessorResult.Succeded(dev.DeviceId);
        }
        _logger.LogWarning($"Failed to rename device <{dev.Address}> from <{oldName}> to <{newName}>");
        return ProcessorResult.Failed(dev.DeviceId, "Setting vz-description command failed");
    }
}
