/*
 * Sends the CB system-reboot command to every device in parallel, then follows each device offline
 * and back online, returning one result per device. A reboot counts as successful only after the
 * state service sees the device go offline and then reconnect before the shared cancellation token
 * ends. Each failure after the send asks for an Evaluate transition.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class RebootProcessor : ActionProcessorBase, IRebootProcessor
{
    #region Variables

    private readonly IDeviceStateService _deviceStateService;
    private readonly IRallaRenCommunicator _rallaRenCommunicator;

    #endregion

    /// <summary>
    /// Replaces the base total timeout so it can cover both shutdown and reconnection; for example,
    /// a 120 second constant gives 120000 ms.
    /// </summary>
    public override int TotalTimeoutMilliseconds => TimeoutConst.REBOOT_TIMEOUT_SECONDS * 1000;

    public RebootProcessor(ILogger<RebootProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceStateService deviceStateService,
        IRallaRenCommunicator rallaRenCommunicator)
        : base(logger, deviceService, cmds, options)
    {
        _deviceStateService = deviceStateService;
        _rallaRenCommunicator = rallaRenCommunicator;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        var results = await Task.WhenAll(GetDevices().Select(RebootDevice));
        return results.ToList();
    }

    private async Task<ProcessorResult> RebootDevice(Dal.Models.Device dev)
    {
        // Prefix for this device's log messages, built from its address.
        var functionName = "RebootDevice(" + dev.Address + ")";
        try
        {
            var commRes = await _cmds.SetCBSystemReboot(_totalCancToken, dev, CBRebootAction.Boot);
            // A failed send returns without any state transition request, because no reboot was
            // started.
            if (commRes != CommResults.OK)
                return ProcessorResult.Failed(dev.DeviceId, "System-reboot command communication error");

            //can continue after device went offline (treated as end off process)
            var offline = await _deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken);
            // If offline is false, the device is left in its communicator and its state is
            // re-evaluated.
            if (offline)
                _rallaRenCommunicator.RemoveCommunicator(dev); //update communicator state, no need to wait for regular timeout-state-check
            else
            {
                _logger.LogWarning(functionName + ": Device stays online unexpectedly after sending a reboot-command.");
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                return ProcessorResult.Failed(dev.DeviceId, "Device stays online unexpectedly after sending a reboot-command.");
            }

            // Uses the same total token as the offline wait, so time spent shutting down is taken
            // from the time allowed to reconnect.
            var rebootSuccess = await _deviceStateService.WaitUntilOnline(dev, _totalCancToken);
            if (!rebootSuccess)
            {
                _logger.LogWarning(functionName + ": Device not reconnecting after sending a reboot-command.");
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                return ProcessorResult.Failed(dev.DeviceId, "Device not reconnecting after sending a reboot-command.");
            }

            // Unlike each failure path, the success path requests no explicit state transition.
            return ProcessorResult.Succeded(dev.DeviceId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, functionName + ": Unexpected exception occurred. Resetting OperationState");
            _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
    }
}
