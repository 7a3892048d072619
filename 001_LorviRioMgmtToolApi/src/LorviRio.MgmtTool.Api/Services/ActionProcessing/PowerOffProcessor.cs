/*
 * Powers off every selected device concurrently, choosing a command sequence by device kind, and
 * returns one result per device in device-list order. Each kind-specific method ends by asking the
 * device state service for a transition: Standby when the power-off succeeded or a CB screensaver
 * is already at End, otherwise Evaluate. Exceptions from any sequence are logged, turned into a
 * failed result and also trigger Evaluate, so one failing device does not stop the others.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class PowerOffProcessor : ActionProcessorBase, IPowerDownProcessor
{
    private readonly IDeviceStateService _deviceStateService;

    public PowerOffProcessor(ILogger<PowerOffProcessor> logger, IDeviceService deviceService,
        Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceStateService deviceStateService) : base(logger, deviceService, cmds, options)
    {
        _deviceStateService = deviceStateService;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        // for all devices ...
        var poweroffTasks = GetDevices().Select(PowerOff);

        // Select is lazy, so the power-off calls start only when WhenAll enumerates it; the
        // returned array keeps the device order.
        var processorResult = await Task.WhenAll(poweroffTasks);

        return processorResult.ToList();
    }

    private async Task<ProcessorResult> PowerOff(Device dev)
    {
        try
        {
            // The first true flag wins: CB is checked before VZ2, and VZ2 before VZ1.
            if (dev.IsCB)
            {
                return await TryCBPowerOff(dev);
            }
            else if (dev.IsVZ2)
            {
                return await TryVZ2PowerOff(dev);
            }
            else if (dev.IsVZ1)
            {
                return await TryVZPowerOff(dev);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{dev.Address}: Unexpected exception occurred");
            _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }

        // Reached only for a device that matches none of the three kinds: it fails without a
        // message and, unlike the other paths, requests no state transition.
        return ProcessorResult.Failed(dev.DeviceId);
    }

    private async Task<ProcessorResult> TryCBPowerOff(Device dev)
    {
        // Stays Evaluate on any failure; only a confirmed power-off, or a screensaver already at
        // End, switches it to Standby.
        var stateTrigger = Trigger.Evaluate;
        ProcessorResult processorResult;

        // get current screensaver state first
        var screensaverState = await _cmds.GetCBScreensaverState(_totalCancToken, dev, true);
        if (screensaverState.CommResult == CommResults.CommResultOk)
        {
            // A screensaver state of End counts as already powered off, so success is reported
            // without sending a command.
            if (screensaverState.Value == CBScreensaverState.End)
            {
                processorResult = ProcessorResult.Succeded(dev.DeviceId);
                stateTrigger = Trigger.Standby;
            }
            else
            {
                // all other screensaver states result in presentation-ending
                var result = await _cmds.SetCBEndPresentation(_totalCancToken, dev, deleteRecordings: true, deleteSnapshots: true, 
                    powerOffMode: CBPowerOffMode.Quiet);
                // For CB devices, ending the presentation is the power-off step; it also deletes
                // recordings and snapshots and uses the quiet power-off mode.
                if (result == CommResults.CommResultOk)
                {
                    processorResult = ProcessorResult.Succeded(dev.DeviceId);
                    stateTrigger = Trigger.Standby;
                }
                else
                {
                    processorResult = ProcessorResult.Failed(dev.DeviceId, "Ending presentation failed");
                }
            }
        }
        else
        {
            processorResult = ProcessorResult.Failed(dev.DeviceId, "Getting screensaver-state failed");
        }

        // Requested exactly once per call, after the result is decided, for success and failure
        // alike.
        _deviceStateService.RequestStateTransition(stateTrigger, dev);
        return processorResult;
    }

    private async Task<ProcessorResult> TryVZ2PowerOff(Device dev)
    {
        var stateTrigger = Trigger.Evaluate;
        ProcessorResult processorResult;

        // VZ2 devices need no preliminary query; the single power command decides the outcome.
        var result = await _cmds.SetVZ2Power(_totalCancToken, dev, VZPowerParam.Off);
        if (result == CommResults.CommResultOk)
        {
            stateTrigger = Trigger.Standby;
            processorResult = ProcessorResult.Succeded(dev.DeviceId);
        }
        else
        {
            processorResult = ProcessorResult.Failed(dev.DeviceId, "Power-off command failed");
        }

        _deviceStateService.RequestStateTransition(stateTrigger, dev);
        return processorResult;
    }

    private async Task<ProcessorResult> TryVZPowerOff(Device dev)
    {
        var stateTrigger = Trigger.Evaluate;
        ProcessorResult processorResult;

        //first check mode
        var downMode = await _cmds.GetVZPowerDownMode(_totalCancToken, dev);
        if (downMode.CommResult == CommResults.CommResultOk)
        {
            // Mode2 fails with its own response code and no power command is sent, so the state
            // request stays Evaluate.
            if (downMode.Value == VZPowerDownMode.Mode2)
            {
                //e.g. device is in power mode 2
                processorResult = ProcessorResult.Failed(dev.DeviceId, "Deep-power-down mode active", ApiResponseCode.DeepPowerDownModeActive);
            }
            else
            {
                //assuming device is in mode 1
                var result = await _cmds.SetVZPower(_totalCancToken,  dev, VZPowerParam.Off, true);
                if (result == CommResults.CommResultOk)
                {
                    stateTrigger = Trigger.Standby;
                    processorResult = ProcessorResult.Succeded(dev.DeviceId);
                }
                else
                {
                    processorResult = ProcessorResult.Failed(dev.DeviceId, "Power-off command failed");
                }
            }
        }
        else
        {
            // A failed mode query also skips the power command.
            processorResult = ProcessorResult.Failed(dev.DeviceId, "Getting power-down mode failed");
        }

        // Same single transition request as in the other sequences, made after every branch.
        _deviceStateService.RequestStateTransition(stateTrigger, dev);
        return processorResult;
    }
}
