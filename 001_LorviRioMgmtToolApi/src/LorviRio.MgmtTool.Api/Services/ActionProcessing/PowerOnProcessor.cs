/*
 * Powers on a batch of devices at the same time. It picks the commands by device family and
 * returns one result per device. For CB devices it reads the power state and leaves standby, or
 * for any other state goes through TryWakeUpFromScreensaver, which may fall back to a power-on
 * command. VZ devices are switched on only when they report Off. Every path, exceptions included,
 * ends with a request to the device state service, so the device's tracked state is updated after
 * each attempt. All commands use the shared `_totalCancToken`.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

/// <summary>
/// Adds only the device state service to the logger, command set and options passed to the base.
/// </summary>
public class PowerOnProcessor : ActionProcessorBase, IPowerOnProcessor
{
    #region Variables

    private readonly IDeviceStateService _deviceStateService;

    #endregion

    public PowerOnProcessor(ILogger<PowerOnProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceStateService deviceStateService) 
        : base(logger, deviceService, cmds, options)
    {
        _deviceStateService = deviceStateService;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        // Starts PowerOn for every device at once and waits for all of them. Task.WhenAll keeps
        // the results in the order GetDevices yields them. PowerOn catches its own exceptions, so
        // one failing device does not fault the whole batch.
        var results = await Task.WhenAll(GetDevices().Select(PowerOn));
        return results.ToList();
    }

    /// <summary>
    /// Returns true when the screen needed no wake-up or was woken, and false when reading or
    /// changing the state failed. A failed read returns before any command is sent.
    /// </summary>
    private async Task<bool> TryWakeUpFromScreensaver(Dal.Models.Device dev)
    {
        var csResult = await _cmds.GetCBScreensaverState(_totalCancToken, dev);
        if (csResult.CommResult != CommResults.OK)
        {
            _logger.LogWarning("/S={serial} Waking up from Screensaver , GET ScreensaverState with result '{result}'", dev.Key, csResult.CommResult);
            return false;
        }

        switch (csResult.Value)
        {
            // On is the only screensaver state that sends SetCBScreensaverOff.
            case CBScreensaverState.On:
            {
                var sResult = await _cmds.SetCBScreensaverOff(_totalCancToken, dev);
                if (sResult == CommResults.OK)
                {
                    _logger.LogDebug("/S={serial} Waking up from Screensaver succeeded", dev.Key);
                    return true;
                }

                _logger.LogWarning("/S={serial} Waking up from Screensaver failed with result '{result}'", dev.Key, sResult);
                return false;
            }
            case CBScreensaverState.Off:
            case CBScreensaverState.PchpCattive:
                _logger.LogDebug("/S={serial} Waking up from Screensaver not needed, screensaver state is '{screensaverState}'.", dev.Key, csResult.Value);
                return true; //no action needed, considered success
        }

        //fallback to set power-state from standby to on. (i.e. device with state PowerDown and Failure)
        _logger.LogWarning("/S={serial} Try to use PowerOn as FALLBACK as Screensaver state is in '{state}'", dev.Key, csResult.Value);
        // Reached for every screensaver value not matched by the switch, so any such value leads
        // to a power-on attempt instead of a screensaver change.
        var psResult = await _cmds.SetCBPower(_totalCancToken, dev, CBPower.On);
        if (psResult == CommResults.OK)
        {
            _logger.LogInformation("/S={serial} FALLBACK: Waking up from standby succeeded", dev.Key);
            return true;
        }

        _logger.LogWarning("/S={serial} FALLBACK: Waking up from standby failed with result '{result}'", dev.Key, psResult);
        return false;
    }

    private async Task<ProcessorResult> PowerOn(Dal.Models.Device dev)
    {
        try
        {
            ProcessorResult? operationResult = null;
            // Evaluate stays in place when the power-state read fails or the device type is
            // unsupported, so those devices are re-evaluated rather than forced into a state.
            var stateTrigger = Trigger.Evaluate;

            if (dev.IsCB)
            {
                var csResult = await _cmds.GetCBPower(_totalCancToken, dev);

                if (csResult.CommResult == CommResults.OK)
                {
                    switch (csResult.Value)
                    {
                        case CBPower.Standby:
                        {
                            // Power-on is sent only when the device reported Standby; the
                            // screensaver is not checked on this path.
                            var psResult = await _cmds.SetCBPower(_totalCancToken, dev, CBPower.On);
                            if (psResult == CommResults.OK)
                            {
                                stateTrigger = Trigger.Evaluate;
                                _logger.LogDebug("/S={serial} Waking up from standby succeeded", dev.Key);
                                operationResult = ProcessorResult.Succeded(dev.DeviceId);
                            }
                            else
                            {
                                stateTrigger = Trigger.Standby; //still in standby
                                _logger.LogWarning("/S={serial} Waking up from standby failed with result '{result}'", dev.Key, psResult);
                                operationResult = ProcessorResult.Failed(dev.DeviceId, "Waking up from standby failed");
                            }

                            break;
                        }
                        default:
                        {
                            // For example, a device reporting On goes here and succeeds without
                            // any command if its screensaver is Off.
                            var success = await TryWakeUpFromScreensaver(dev); //called in any case, due to unclear Screensaver state (Unknown/Retrying)
                            if (success)
                            {
                                stateTrigger = Trigger.Evaluate;
                                operationResult = ProcessorResult.Succeded(dev.DeviceId);
                            }
                            else
                            {
                                stateTrigger = Trigger.ScreenOff; //still in screen off
                                operationResult = ProcessorResult.Failed(dev.DeviceId, "Waking up from screensaver failed");
                            }

                            break;
                        }
                    }
                }
            }
            else if (dev.IsVZ1 || dev.IsVZ2)
            {
                var csResult = await _cmds.GetVZPower(_totalCancToken, dev);
                if (csResult.CommResult == CommResults.OK)
                {
                    switch (csResult.Value)
                    {
                        case VZPower.Off:
                        {
                            // Sent only for Off; any other reported VZ power value counts as
                            // already on.
                            var psResult = await _cmds.SetVZPower(_totalCancToken, dev, VZPowerParam.On);
                            if (psResult == CommResults.OK)
                                operationResult = ProcessorResult.Succeded(dev.DeviceId);
                            else
                                operationResult = ProcessorResult.Failed(dev.DeviceId, "Sending power-on command failed");
                            break;
                        }
                        default:
                            operationResult = ProcessorResult.Succeded(dev.DeviceId);
                            break;
                    }
                    // Both switch branches assign operationResult, so it is not null here. Success
                    // maps to ScreenOn and failure to ScreenOff.
                    stateTrigger = operationResult.Success ? Trigger.ScreenOn : Trigger.ScreenOff;
                }
            }
            else
            {
                _logger.LogWarning("Device <" + dev.Key + "> does not support PowerOn");
                operationResult = ProcessorResult.Failed(dev.DeviceId, "Power-on not supported");
            }
            _logger.LogDebug("/S={serial} Request state transition with trigger {trigger}", dev.Key, stateTrigger);
            // Requested on every path that does not throw, before the result is returned, so a
            // failed read also leads to an evaluation.
            _deviceStateService.RequestStateTransition(stateTrigger, dev);

            // operationResult is null only when the CB or VZ power read did not return OK. For
            // example, a CB device whose GetCBPower result is not OK skips both switch branches
            // and ends here.
            return operationResult ?? ProcessorResult.Failed(dev.DeviceId, "Reading power state failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "/S={serial} " + dev.Address + ": Unexpected exception occurred", dev.Key);
            // Evaluate is requested after an exception, since the command that threw may have left
            // the device partly changed.
            _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
    }
}
