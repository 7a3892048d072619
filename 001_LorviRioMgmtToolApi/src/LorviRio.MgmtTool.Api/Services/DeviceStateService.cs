using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Stateless;
using Stateless.Reflection;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services;

/// <summary>
/// Keeps one Stateless machine per device and fires triggers under a per-device lock. It publishes
/// resulting states to subscribers and logs only changes of the state label.
/// </summary>
public class DeviceStateService : MtBaseService, IDeviceStateService
{
    private readonly ConcurrentDictionary<string, StateMachine<OperatingState, Trigger>> _deviceStateMachines = new();
    private readonly ISubject<DeviceStateTransition> _stateTransitionStream = Subject.Synchronize(new Subject<DeviceStateTransition>());

    /// <summary>
    /// ChashedCommands are not transfered into following parts, so I have to reference it
    /// </summary>
    private readonly Commands _cmds;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;
    private readonly IOptionsMonitor<EventLogConfig> _eventLogOptionsMonitor;
    private readonly IWebSocketConnectionManager _webSocketConnectionManager;

    private StateMachine<OperatingState, Trigger>.TriggerWithParameters<Device> _cancelTrigger;
    private StateMachine<OperatingState, Trigger>.TriggerWithParameters<Device> _evaluateTrigger;
    private StateMachine<OperatingState, Trigger>.TriggerWithParameters<Device> _evaluateByPushTrigger;
    private StateMachine<OperatingState, Trigger>.TriggerWithParameters<Device> _presentingTrigger;
    private StateMachine<OperatingState, Trigger>.TriggerWithParameters<Device, UserAction, bool> _busyTrigger;
    private readonly ConcurrentDictionary<string, object> _deviceTriggerLocks = [];
    /// <summary>
    /// Holds subscriptions by name so they can be disposed later; it is guarded by locking on
    /// itself.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _stateTransitionSubscribers = [];
    private readonly ConcurrentDictionary<string, string> _recentStateTransitionLog = new();

    /// <summary>
    /// States not listed here are logged as ONLINE, except Busy and UninitializedState, which are
    /// not logged at all.
    /// </summary>
    private readonly Dictionary<OperatingState, StateTransitionInfo> _loggingStates = new()
    {
        { OperatingState.Online, new StateTransitionInfo("ONLINE", UserAction.StateOnline) },
        { OperatingState.Presenting, new StateTransitionInfo("PRESENTING", UserAction.StatePresenting) },
        { OperatingState.ScreenOff, new StateTransitionInfo("SCREEN OFF", UserAction.StateScreenOff) },
        { OperatingState.AdminMessageShowing, new StateTransitionInfo("ADMIN MESSAGE", UserAction.StateAdminMessage) },
        { OperatingState.Standby, new StateTransitionInfo("STANDBY", UserAction.StateStandby) },
        { OperatingState.Restarting, new StateTransitionInfo("RESTARTING", UserAction.StateRestarting) },
    };

    public DeviceStateService(
        IServiceScopeFactory scopeFactory,
        ILogger<DeviceStateService> logger,
        IOptionsMonitor<LoggingConfig> loggingOptionsMonitor,
        IOptionsMonitor<EventLogConfig> eventLogOptionsMonitor,
        Commands cmds,
        IWebSocketConnectionManager webSocketConnectionManager)
        : base(logger)
    {
        _serviceScopeFactory = scopeFactory;
        _cmds = cmds;
        _loggingOptionsMonitor = loggingOptionsMonitor;
        _eventLogOptionsMonitor = eventLogOptionsMonitor;
        _webSocketConnectionManager = webSocketConnectionManager;
    }

    private void InitStateTriggers(StateMachine<OperatingState, Trigger> stateMachine)
    {
        // These fields are shared by every device's machine and are created only from the first
        // machine built; later calls leave them unchanged. This must run before the Configure
        // calls, because PermitIf receives _busyTrigger and would otherwise get null.
        _busyTrigger ??= stateMachine.SetTriggerParameters<Device, UserAction, bool>(Trigger.Busy);
        _evaluateTrigger ??= stateMachine.SetTriggerParameters<Device>(Trigger.Evaluate);
        _evaluateByPushTrigger ??= stateMachine.SetTriggerParameters<Device>(Trigger.EvaluateByPush);
        _cancelTrigger ??= stateMachine.SetTriggerParameters<Device>(Trigger.Cancel);
        _presentingTrigger ??= stateMachine.SetTriggerParameters<Device>(Trigger.Presenting);
    }

    private StateMachine<OperatingState, Trigger> InitStateMachine(Device device)
    {
        // A new machine starts in Online without any evaluation; the first Evaluate resolves the
        // real state.
        var stateMachine = new StateMachine<OperatingState, Trigger>(OperatingState.Online);

        // device here is the instance captured when the machine was created, not the one passed
        // with a trigger.
        stateMachine.OnTransitionCompleted(transition =>
        {
            // The dictionary state-machine state is mixed with connection-state-offline and will not be fixed so it has to be here
            LogStateTransition(device, device.CurrentStates.ConnectionState, transition.Destination);
        });

        // Registering this handler replaces Stateless' default of throwing on an unhandled
        // trigger. A trigger not permitted in the current state is only logged, and the state
        // stays as it is. Evaluate triggers are expected to be refused in some states, hence the
        // lower log level.
        stateMachine.OnUnhandledTrigger((state, trigger) =>
        {
            if (trigger is Trigger.Evaluate or Trigger.EvaluateByPush)
                _logger.LogInformation(device.LOG_FORMAT + " state-transition trigger <{trigger}> not allowed in state <{state}>", device.DeviceId, device.Address, device.Description, trigger, state);
            else
                _logger.LogWarning(device.LOG_FORMAT + " Unexpected state-transition <{trigger}> received in state <{state}>", device.DeviceId, device.Address, device.Description, trigger, state);
        });

        InitStateTriggers(stateMachine);

        stateMachine.Configure(OperatingState.Restart)
            .Permit(Trigger.Restarting, OperatingState.Restarting)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.WaitingForFirmwareDownload)
            .Permit(Trigger.FirmwareDownloading, OperatingState.FirmwareDownloading)
            .Permit(Trigger.ConnectedDeviceFirmwareUpload, OperatingState.ConnectedDeviceFirmwareUploading)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        // Every exit from Restarting goes through UninitializedState, so the state after a restart
        // is re-derived from history.
        stateMachine.Configure(OperatingState.Restarting)
            .Permit(Trigger.Presenting, OperatingState.UninitializedState)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.ConnectedDeviceRestarting)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.FirmwareProgramming)
            .PermitReentry(Trigger.FirmwareProgramming)
            .Permit(Trigger.Restart, OperatingState.Restart)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.FirmwareDownloading)
            .PermitReentry(Trigger.FirmwareDownloading)
            .Permit(Trigger.FirmwareProgramming, OperatingState.FirmwareProgramming)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.ConnectedDeviceFirmwareProgramming)
            .PermitReentry(Trigger.ConnectedDeviceFirmwareProgramming)
            .PermitReentry(Trigger.Restart)
            .Permit(Trigger.ConnectedDeviceRestarting, OperatingState.ConnectedDeviceRestarting)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.ConnectedDeviceFirmwareUploading)
            .PermitReentry(Trigger.ConnectedDeviceFirmwareUpload)
            .Permit(Trigger.ConnectedDeviceFirmwareProgramming, OperatingState.ConnectedDeviceFirmwareProgramming)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.FirmwareUpdateSubComponent)
            .PermitReentry(Trigger.FirmwareUpdateSubComponent)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        // Busy has no EvaluateByPush permit, so a pushed evaluation during a user action only
        // reaches the unhandled-trigger handler. Evaluate and Cancel leave Busy through
        // UninitializedState.
        stateMachine.Configure(OperatingState.Busy)
            .Permit(Trigger.FirmwareDownloading, OperatingState.FirmwareDownloading)
            .Permit(Trigger.ConnectedDeviceFirmwareUpload, OperatingState.ConnectedDeviceFirmwareUploading)
            .Permit(Trigger.Restart, OperatingState.Restart)
            .Permit(Trigger.Standby, OperatingState.Standby)
            .Permit(Trigger.ScreenOff, OperatingState.ScreenOff)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .Permit(Trigger.WaitingForFirmwareDownload, OperatingState.WaitingForFirmwareDownload)
            .Permit(Trigger.Cancel, OperatingState.UninitializedState);

        stateMachine.Configure(OperatingState.Online)
            .PermitReentry(Trigger.Idle)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.FirmwareUpdateSubComponent, OperatingState.FirmwareUpdateSubComponent)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .PermitIf(_busyTrigger, OperatingState.Busy, IsUserActionPermitted, nameof(IsUserActionPermitted));

        // Uses the presenting guard, so only the admin-message, canvas-off and logo actions, or
        // forced actions, enter Busy from here.
        stateMachine.Configure(OperatingState.AdminMessageShowing)
            .PermitReentry(Trigger.AdminMessageShowing)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .PermitIf(_busyTrigger, OperatingState.Busy, IsUserActionPermittedWhilePresenting, nameof(IsUserActionPermittedWhilePresenting));

        stateMachine.Configure(OperatingState.Presenting)
            .PermitReentry(Trigger.Presenting)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.FirmwareUpdateSubComponent, OperatingState.FirmwareUpdateSubComponent)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .PermitIf(_busyTrigger, OperatingState.Busy, IsUserActionPermittedWhilePresenting, nameof(IsUserActionPermittedWhilePresenting));

        stateMachine.Configure(OperatingState.ScreenOff)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.FirmwareUpdateSubComponent, OperatingState.FirmwareUpdateSubComponent)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .PermitIf(_busyTrigger, OperatingState.Busy, IsUserActionPermitted, nameof(IsUserActionPermitted));

        stateMachine.Configure(OperatingState.Standby)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.FirmwareUpdateSubComponent, OperatingState.FirmwareUpdateSubComponent)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState)
            .PermitIf(_busyTrigger, OperatingState.Busy, IsUserActionPermittedInStandby, nameof(IsUserActionPermittedInStandby));

        // There is no Busy permit here, so IsUserActionAllowed returns false for user actions in
        // OfflinePending.
        stateMachine.Configure(OperatingState.OfflinePending)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.EvaluateByPush, OperatingState.UninitializedState)
            .Permit(Trigger.Evaluate, OperatingState.UninitializedState);

        // Every trigger that enters this state must carry the Device as its first argument,
        // because the entry action reads Parameters[0]. RequestStateTransition fires Evaluate,
        // EvaluateByPush, Cancel and Presenting that way.
        stateMachine.Configure(OperatingState.UninitializedState)
            .OnEntry(entryAction =>
            {
                var evaluatedDevice = entryAction.Parameters[0] as Device;
                Trigger trigger = evaluatedDevice!.IsCB ? CBResetTrigger(evaluatedDevice) : VZResetTrigger(evaluatedDevice);
                // Fired from inside the entry action. With Stateless' default queued firing, it
                // runs after the current transition completes but before the outer Fire returns,
                // so the machine never rests in UninitializedState. Every trigger the two reset
                // helpers can return is permitted below.
                stateMachine.Fire(trigger);
            })
            .PermitReentry(Trigger.Evaluate)
            .PermitReentry(Trigger.EvaluateByPush)
            .Permit(Trigger.Idle, OperatingState.Online)
            .Permit(Trigger.ScreenOff, OperatingState.ScreenOff)
            .Permit(Trigger.Standby, OperatingState.Standby)
            .Permit(Trigger.Presenting, OperatingState.Presenting)
            .Permit(Trigger.OfflinePending, OperatingState.OfflinePending)
            .Permit(Trigger.AdminMessageShowing, OperatingState.AdminMessageShowing)
            .Permit(Trigger.FirmwareUpdateSubComponent, OperatingState.FirmwareUpdateSubComponent)
            .OnExit(a =>
            {
                // Evaluate and EvaluateByPush skip publishing in RequestStateTransition, so this
                // is where the state they resolve to gets broadcast. It runs inside the per-device
                // lock, so subscriber callbacks run while that lock is held.
                PublishState(a.Destination, device.DeviceId);
            });

        return stateMachine;
    }

    /// <summary>
    /// Derives the reset trigger for a CB device only from cached history responses, without
    /// querying the device. The checks run in priority order: power-off, admin message,
    /// sub-component firmware install, presenting, USB mode, then screensaver. The first match
    /// wins, and a missing history entry counts as no match.
    /// </summary>
    private Trigger CBResetTrigger(Device device)
    {
        var powerResult = _cmds.GetHistoryResponse<CommandResult<CBPower>>(device);

        // Check for power-off by user action
        if (powerResult != null
            && powerResult.CommResult == CommResults.Success
            && powerResult.Value == CBPower.TurnOff)
        {
            return GetPowerDownModeDependentTrigger(device);
        }

        var adminMessageResult = _cmds.GetHistoryResponse<CommandResult<CBAdminMessageState>>(device);

        // Check for admin-message is showing
        if (adminMessageResult != null
            && adminMessageResult.CommResult == CommResults.Success
            && adminMessageResult.Value == CBAdminMessageState.Active)
        {
            return Trigger.AdminMessageShowing;
        }

        // Check for firmware update of sub-component is running
        if (FWHelper.SupportsSubComponentFWUpdate(device))
        {
            var raucFirmwareUpdateResult = _cmds.GetHistoryResponse<CommandResult<CBRaucFWUpdateStatusResponse>>(device);
            if (raucFirmwareUpdateResult != null
                && raucFirmwareUpdateResult.CommResult == CommResults.Success
                && raucFirmwareUpdateResult.Value.UpdateStatus == CBRaucFWUpdateState.Installing)
            {
                return Trigger.FirmwareUpdateSubComponent;
            }
        }

        var presentingResult = _cmds.GetHistoryResponse<CommandResult<CBPresentingState>>(device);

        // Check for presenting mode
        if (presentingResult != null
            && presentingResult.CommResult == CommResults.Success
            && presentingResult.Value == CBPresentingState.Presenting)
        {
            return Trigger.Presenting;
        }

        var usbModeResult = _cmds.GetHistoryResponse<CommandResult<CBUsbMode>>(device);

        // Check for Videobar in USB mode (camera/audio active but no RallaRen screensaver)
        if (usbModeResult != null
            && usbModeResult.CommResult == CommResults.Success
            && usbModeResult.Value == CBUsbMode.Usb)
        {
            return Trigger.Presenting;
        }

        return GetScreensaverStateTrigger(device);
    }

    /// <summary>
    /// A missing or failed power response counts as online. Only a successful response with a value
    /// other than Online yields Standby.
    /// </summary>
    private Trigger VZResetTrigger(Device device)
    {
        var powerResult = _cmds.GetHistoryResponse<CommandResult<VZPower>>(device);

        if (powerResult?.CommResult != CommResults.Success || powerResult.Value == VZPower.Online)
        {
            return Trigger.Idle;
        }
        else
        {
            return Trigger.Standby;
        }
    }

    /// <summary>
    /// Decides whether the given <see cref="cb"/>-device allows the specified <see cref="UserAction"/> or if the
    /// action is rejected because the set operation mode is showing the admin-message.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> to get the requested operation mode from.</param>
    /// <param name="action">The requested <see cref="UserAction"/> to evaluate.</param>
    /// <param name="forceExecution">False if the user-action was triggered by cloud, membus, streaming, etc.</param>
    /// <returns>True if the operation is allowed, false if not.</returns>
    public bool IsUserActionPermittedInStandby(Device device, UserAction action, bool forceExecution)
    {
        // Logo actions need an established connection, power actions are always allowed, and every
        // other action is rejected.
        switch (action)
        {
            case UserAction.LogoON:
            case UserAction.LogoOFF:
                return device.CurrentStates.ConnectionState == ConnectionState.Established;
            case UserAction.PowerDown:
            case UserAction.PowerUp:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Power actions pass even when disconnected; all other actions need an established connection.
    /// </summary>
    public bool IsUserActionPermitted(Device device, UserAction action, bool forceExecution)
    {
        if (action is UserAction.PowerDown or UserAction.PowerUp)
            return true;

        return device.CurrentStates.ConnectionState == ConnectionState.Established;
    }

    /// <summary>
    /// The four listed actions need an established connection. Any other action passes only when
    /// forced, regardless of connection.
    /// </summary>
    public bool IsUserActionPermittedWhilePresenting(Device device, UserAction action, bool forceExecution)
    {
        switch (action)
        {
            case UserAction.AdminMessageON:
            case UserAction.AdminMessageOFF:
            case UserAction.CanvasContentOFF:
            case UserAction.ShowLogo:
                return device.CurrentStates.ConnectionState == ConnectionState.Established;
        }

        if (forceExecution)
            return true;

        return false;
    }

    /// <summary>
    /// Starts all device queries concurrently, then prunes the caller's list. Devices whose task
    /// failed or returned false are removed, while unsupported device types resolve to true and
    /// stay. A device whose task could not be created has no entry and is left untouched.
    /// </summary>
    public async Task PollDeviceStates(List<Device> devices, CancellationToken cancellationToken)
    {
        var deviceStateTasks = new Dictionary<Device, Task<bool>>();

        foreach (var device in devices)
        {
            try
            {
                // call CBStates
                if (device.IsCB)
                {
                    deviceStateTasks.Add(device, UpdateCBDeviceStates(cancellationToken, device));
                }
                else if (device.IsVZ1 || device.IsVZ2)
                {
                    deviceStateTasks.Add(device, UpdateVZDeviceStates(cancellationToken, device));
                }
                else
                {
                    _logger.LogDebug(device.LOG_FORMAT + " Device (DeviceType {deviceType}) does not support RallaRen -> Don't handle DeviceState", device.Key, device.Address, device.Description, device.DeviceType?.Key);
                    deviceStateTasks.Add(device, Task.FromResult(true));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, device.LOG_FORMAT + " Unexpected error, Type: {deviceType}", device.Key, device.Address, device.Description, device.DeviceType?.Key);
            }
        }

        // wait for initial state from all devices
        await Task.WhenAll(deviceStateTasks.Values.ToArray());
        // Devices that remain get the preview sign-of-life copied, unless they are in
        // OfflinePending.
        foreach (var task in deviceStateTasks)
        {
            if (!task.Value.IsCompletedSuccessfully)
            {
                _logger.LogError(task.Value?.Exception, task.Key.LOG_FORMAT + " Task to get ScreenSaver/Power state failed", task.Key.SerialNumber, task.Key.Address, task.Key.Description);
                devices.Remove(task.Key);
            }
            else if (task.Value.IsCompleted && task.Value.Result == false)
            {
                // do not proceed if device disappeared
                devices.Remove(task.Key);
            }
            else if (task.Key.CurrentStates.OperatingState != OperatingState.OfflinePending)
            {
                // During the scan responses to the states should not get failed, if they do it is a transition issue, i.e. FCU did start on CU but not vice versa
                // This first SignOfLive is NOT the one to decide on offline. It has to be waiting for the Live with the result=OK at least so we can handle 
                task.Key.LastSignOfLive = task.Key.LastSignOfLivePreview;
            }
        }
    }

    /// <summary>
    /// Queries the device and returns the trigger to fire. Order matters, because the first match
    /// returns and skips the remaining queries. Null means the last query timed out or an exception
    /// occurred; UpdateCBDeviceStates then reports failure.
    /// </summary>
    public async Task<Trigger?> UpdateCBStateTriggerFromDevice(CancellationToken cancellationToken, Device dev)
    {
        var stateMachine = GetStateMachine(dev);
        try
        {
            // Load current power-down mode
            var pdResult = await _cmds.GetCBPowerDownMode(cancellationToken, dev, true);
            // Set before any early return, because GetPowerDownModeDependentTrigger reads this
            // flag when an Evaluate resolves a power-off.
            dev.IsPowerSavingEnabled = (pdResult.CommResult == CommResults.Success && pdResult.Value == CBPowerDownMode.Automatic);

            // VZ-Connected
            if (dev.VZConnected == 0)
                dev.VZConnectionState = ConnectionState.Disconnected;
            else
            {
                // A throwaway copy flagged as the connected VZ, so the power query targets the
                // attached VZ without setting IsConnectedVZ on dev.
                var tmp = new Device() { Address = dev.Address, DeviceType = dev.DeviceType, FWVersion = dev.FWVersion };
                tmp.IsConnectedVZ = true;
                var powerResult = await _cmds.GetVZPower(cancellationToken, tmp, true);

                dev.VZConnectionState = powerResult.Value == VZPower.Online ? ConnectionState.Established : ConnectionState.Disconnected;
            }

            // Check for admin-message-state
            if (FWHelper.SupportsAdminMessages(dev))
            {
                var adminMessageResult = await _cmds.GetCBAdminMessageState(cancellationToken, dev, true);
                if (adminMessageResult.CommResult == CommResults.Success
                    && adminMessageResult.Value == CBAdminMessageState.Active)
                {
                    return Trigger.AdminMessageShowing;
                }
                else
                {
                    // The admin message is no longer active but the machine still shows it, so
                    // Evaluate moves it out through UninitializedState.
                    if (stateMachine.State == OperatingState.AdminMessageShowing)
                        return Trigger.Evaluate;
                }
            }

            // Power
            var powerResultOff = await _cmds.GetCBPower(cancellationToken, dev, true);
            if (powerResultOff.CommResult == CommResults.Success
                && powerResultOff.Value == CBPower.TurnOff)
            {
                // Evaluate is used instead of a direct trigger so that the reset logic picks
                // Standby, ScreenOff or OfflinePending from the power-down mode.
                return Trigger.Evaluate;
            }

            // Presenting
            if (FWHelper.SupportsPresentingModeDetection(dev))
            {
                var presentingResult = await _cmds.GetCBPresentingState(cancellationToken, dev, true);
                if (presentingResult.CommResult == CommResults.Success
                    && presentingResult.Value == CBPresentingState.Presenting)
                {
                    return Trigger.Presenting;
                }
            }

            // Videobar in USB mode
            if (dev.IsVideobar)
            {
                var usbModeResult = await _cmds.GetCBUsbMode(cancellationToken, dev, true);
                if (usbModeResult.CommResult == CommResults.Success
                    && usbModeResult.Value == CBUsbMode.Usb)
                {
                    _logger.LogTrace("/S={serial} Videobar in USB mode", dev.SerialNumber);
                    return Trigger.Presenting;
                }
            }

            // Check for firmware update of sub-component is running
            if (FWHelper.SupportsSubComponentFWUpdate(dev))
            {
                var raucUpdateStatusresult = await _cmds.GetCBRaucFWUpdateState(cancellationToken, dev, true);
                if (raucUpdateStatusresult.CommResult == CommResults.Success
                    && raucUpdateStatusresult.Value.UpdateStatus == CBRaucFWUpdateState.Installing)
                {
                    return Trigger.FirmwareUpdateSubComponent;
                }
            }

            // ScreenSaver
            CommandResult<CBScreensaverState> screensaverResult = await _cmds.GetCBScreensaverState(cancellationToken, dev, true);
            // Tracks whichever query ran last, so the timeout check below applies to that call.
            // Paths that returned earlier never report a timeout.
            ICommandResult lastResult = screensaverResult;

            // check for FW < 1.32 and "pure" web-browser FW get a first web-session to enable EDID network readout
            if (FWHelper.LowerThan1_32g(dev))
            {
                if (screensaverResult.CommResult == CommResults.AuthCBMustBeAdmin)
                {
                    // second query
                    var websessionSupport = await _cmds.GetCBWebbrowserViewerSupport(cancellationToken, dev);
                    lastResult = websessionSupport;
                    if (websessionSupport.CommResult == CommResults.Success
                        && websessionSupport.Value)
                    {
                        // goal: get FW with a normal web-session to read Device-DID over the network. The first session will fail because this is the normal behavior of a web-browser, but will init proxy to get EDID
                        var loginSessionResult = await _cmds.CBLogin(cancellationToken, dev, string.Empty, CBAccessLevel.KioskMode, string.Empty);
                        lastResult = loginSessionResult;

                        if (loginSessionResult.CommResult == CommResults.Success)
                        {
                            // WEB-USER get a normal online state and fires correctly EdidChange... if not do it manually
                            await _cmds.GetCBScreensaverState(cancellationToken, dev, true);
                        }
                    }
                }
            }

            // no response -> end
            if (lastResult.CommResult == CommResults.Timeout)
                return null;

            // continue the state machine
            return Trigger.Evaluate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, dev.LOG_FORMAT + " Error in GetCBStateTriggerFromDevice", dev?.SerialNumber, dev?.Address, dev?.Description);
            return null;
        }
    }

    /// <summary>
    /// A null trigger fires nothing and reports failure, which makes PollDeviceStates drop the
    /// device.
    /// </summary>
    public bool UpdateCBDeviceStates(Trigger? state, Device dev)
    {
        if (state == null)
            return false;

        RequestStateTransition(state.Value, dev);
        return true;
    }

    public async Task<bool> UpdateCBDeviceStates(CancellationToken cancellationToken, Device dev)
    {
        try
        {
            Trigger? state = await UpdateCBStateTriggerFromDevice(cancellationToken, dev);
            return UpdateCBDeviceStates(state, dev);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, dev.LOG_FORMAT + " Error in UpdateCBDeviceStates.");
            return false;
        }
    }

    /// <summary>
    /// Answers without firing anything. It finds the current state's transitions for this trigger
    /// and evaluates their guards with the given action and force flag. Returns false if the
    /// current state has no transition for the trigger.
    /// </summary>
    public bool IsUserActionAllowed(Trigger trigger, Device device, UserAction action, bool forceExecution)
    {
        var stateMachine = GetStateMachine(device);
        var info = stateMachine.GetInfo();
        StateInfo currentStateInfo = info.States
            .FirstOrDefault(s => (OperatingState)s.UnderlyingState == stateMachine.State);
        return currentStateInfo.Transitions.Any(t =>
        {
            if ((Trigger)t.Trigger.UnderlyingTrigger != trigger)
                return false;

            // check all predicates/guards
            var invocations = t.GuardConditionsMethodDescriptions;
            if (!invocations.Any())
                return true;

            foreach (var invocation in invocations)
            {
                // Resolves the guard by the name given to PermitIf. GetMethod(string) finds only
                // public members, so guard methods must stay public, unoverloaded and take
                // (Device, UserAction, bool).
                MethodInfo methodInfo = typeof(DeviceStateService).GetMethod(invocation.Description!)!;
                // Arguments go in the same order as the Busy trigger parameters declared for
                // _busyTrigger.
                var predicateResult = (bool)methodInfo.Invoke(this, [device, action, forceExecution])!;
                if (!predicateResult)
                    return false;
            }

            return true;
        });
    }

    private async Task<bool> UpdateVZDeviceStates(CancellationToken cancellationToken, Device dev)
    {
        try
        {
            // Check standby mode for VZ2
            if (dev.IsVZ2)
            {
                var standbyModeResult = await _cmds.GetVZ2StandbyMode(cancellationToken, dev, true);
                // Only VZ2 sets the power-saving flag here, from its standby mode; VZ1 keeps its
                // current value.
                dev.IsPowerSavingEnabled = standbyModeResult.Value == VZ2StandbyMode.ConfigurationAssistantOff;
            }

            await _cmds.GetVZPower(cancellationToken, dev, true);

            // If allready in correct state, evaluation has to be forced to PublishChange()
            RequestStateTransition(Trigger.Evaluate, dev);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, dev.LOG_FORMAT + " Error in UpdateVZDeviceStates.", dev?.Key, dev?.Address, dev?.Description);
            return false;
        }
    }

    /// <summary>
    /// Created lazily per DeviceId. The stored machine keeps using the Device instance from its
    /// first call in its logging and publishing closures.
    /// </summary>
    private StateMachine<OperatingState, Trigger> GetStateMachine(Device device)
    {
        if (!_deviceStateMachines.TryGetValue(device.DeviceId, out var state))
        {
            state = InitStateMachine(device);
            _deviceStateMachines.TryAdd(device.DeviceId, state);
        }

        return state;
    }

    /// <summary>
    /// With no cached screensaver response, the default branch yields Idle.
    /// </summary>
    private Trigger GetScreensaverStateTrigger(Device dev)
    {
        switch (_cmds.GetHistoryResponse<CommandResult<CBScreensaverState>>(dev)?.Value)
        {
            case CBScreensaverState.Off:
            case CBScreensaverState.Timeout:
                return Trigger.Idle;
            case CBScreensaverState.TimeoutScreenSaver:
                return GetPowerDownModeDependentTrigger(dev);
            case CBScreensaverState.HideScreen:
                return Trigger.ScreenOff;
            default:
                return Trigger.Idle;
        }
    }

    /// <summary>
    /// AuthCBMustBeAdmin means the power-down mode could not be read, so the screen is treated as
    /// off rather than offline. On success the result follows IsPowerSavingEnabled, not the cached
    /// value.
    /// </summary>
    private Trigger GetPowerDownModeDependentTrigger(Device dev)
    {
        // Only "Auto" was introduced with FW 1.32
        if (FWHelper.LowerThan1_32g(dev))
            return Trigger.OfflinePending;

        switch (_cmds.GetHistoryResponse<CommandResult<CBPowerDownMode>>(dev)?.CommResult)
        {
            case CommResults.AuthCBMustBeAdmin:
                return Trigger.ScreenOff;
            case CommResults.Success:
                return dev.IsPowerSavingEnabled ? Trigger.Standby : Trigger.OfflinePending;
            default:
                return Trigger.OfflinePending;
        }
    }

    /// <summary>
    /// UninitializedState is never published, because it is only a transient step.
    /// Subject.Synchronize serializes concurrent OnNext calls, and observers run on the calling
    /// thread.
    /// </summary>
    private void PublishState(OperatingState state, string deviceId, int? progress = 0)
    {
        if (state == OperatingState.UninitializedState)
            return;

        _stateTransitionStream.OnNext(new DeviceStateTransition
        {
            DeviceId = deviceId,
            TargetOperatingState = state,
            Progress = progress,
        });
    }

    /// <summary>
    /// Polls every 500 ms until the device matches shouldBeOnline, until timeout seconds pass, or
    /// until cancellation is requested. Returns whether it matched. The delay does not observe the
    /// token, so cancellation can be noticed up to 500 ms late.
    /// </summary>
    private async Task<bool> CheckOnlineState(Device dev, CancellationToken cancellationToken, bool shouldBeOnline, int timeout, bool isConnectedVZ = false)
    {
        var currentState = false;

        var startTime = DateTime.UtcNow;
        var waitTimeSpan = TimeSpan.FromSeconds(timeout);

        using var discoverScope = _serviceScopeFactory.CreateScope();
        var deviceDiscovery = discoverScope.ServiceProvider.GetRequiredService<IDeviceDiscovery>();
        while (!currentState && DateTime.UtcNow - startTime <= waitTimeSpan && !cancellationToken.IsCancellationRequested)
        {
            if (isConnectedVZ)
            {
                // Videobar takes ~1:30 minutes to boot and only after that system is reachable, RallaRen is not answering.
                // For the period before networked it is polling visualizerstate and set the states accordingly.
                // This only refers to reset-test reboot-test, not to upgrade.
                CommandResult<CBVisualizerState> response;
                if (dev.IsMgmtHubDevice)
                {
                    response = _cmds.GetHistoryResponse<CommandResult<CBVisualizerState>>(dev);
                }
                else
                {
                    response = await _cmds.GetCBVisualizerState(cancellationToken, dev, true);
                }

                if (response != null && response.CommResult == CommResults.Success)
                {
                    var visualizerStateValue = response.Value;
                    // Online needs both State and Mode away from Standby, and offline needs both
                    // in Standby. A mixed response matches neither, so polling continues.
                    currentState = shouldBeOnline
                        ? visualizerStateValue.State != CBVZState.Standby && visualizerStateValue.Mode != CBVZMode.Standby
                        : visualizerStateValue.State == CBVZState.Standby && visualizerStateValue.Mode == CBVZMode.Standby;
                }
            }
            else
            {
                if (dev.IsMgmtHubDevice)
                {
                    currentState = _webSocketConnectionManager.IsDeviceConnected(dev.DeviceId) == shouldBeOnline;
                }
                else
                {
                    // Check if the device is online
                    var discoverResult = await deviceDiscovery.DiscoverManually(dev.Address!);
                    // Null means the device was not discovered. Online check: a result gives
                    // (false != true) = true. Offline check: null gives (true != false) = true.
                    currentState = (discoverResult == null) != shouldBeOnline;
                }
            }

            if (!currentState)
                await Task.Delay(500);
        }

        return currentState;
    }

    /// <summary>
    /// One lock object per DeviceId. Entries are never removed, so the same object guards every
    /// call for that device.
    /// </summary>
    private object GetDeviceTriggerLock(string deviceId)
    {
        return _deviceTriggerLocks.GetOrAdd(deviceId, _ => new object());
    }

    /// <summary>
    /// Manually fires a state-change trigger on the device state-machines
    /// </summary>
    /// <param name="trigger">The <see cref="Trigger"/> to forward to StateMachine.Fire()</param>
    /// <param name="device">The device to forward the trigger to.</param>
    /// <param name="action">Optional: The UserAction to forward.</param>
    /// <param name="progress">Optional: overrides the default state-transition progress.</param>
    /// <param name="force">True to force the execution of the UserAction.</param>
    public OperatingState RequestStateTransition(Trigger trigger, Device device, UserAction? action = null, int? progress = 0, bool force = false)
    {
        var publish = true;
        var stateMachine = GetStateMachine(device);
        _logger.LogTrace("/S={serial} Request state transition: {currentState} -> {trigger}", device.DeviceId, stateMachine.State, trigger);
        OperatingState currentState;
        object lockObject = GetDeviceTriggerLock(device.DeviceId);
        lock (lockObject)
        // This method is locking everything because state change and current state must be an atomic operation, other wise another thread can change the state after this transition and before the query this is not good
        {
            // Triggers configured with parameters must be fired through their
            // TriggerWithParameters, because UninitializedState's entry action needs the Device
            // argument.
            switch (trigger)
            {
                case Trigger.Evaluate:
                    stateMachine.Fire(_evaluateTrigger, device);
                    publish = false; // do not broadcast this dummy state/event
                    break;
                case Trigger.EvaluateByPush:
                    stateMachine.Fire(_evaluateByPushTrigger, device);
                    publish = false; // do not broadcast this dummy state/event
                    break;
                case Trigger.Busy:
                    // The order must match SetTriggerParameters<Device, UserAction, bool> and the
                    // guard signature.
                    stateMachine.Fire(_busyTrigger, new object[] { device, action, force });
                    break;
                case Trigger.Cancel:
                    stateMachine.Fire(_cancelTrigger, device);
                    break;
                case Trigger.Presenting:
                    stateMachine.Fire(_presentingTrigger, device);
                    break;
                default:
                    stateMachine.Fire(trigger);
                    break;
            }
            // Read inside the lock, so the returned state is the one this call produced, including
            // the queued reset trigger.
            currentState = stateMachine.State;
        }

        if (publish)
            PublishState(currentState, device.DeviceId, progress);

        return currentState;
    }

    /// <summary>
    /// Sends a power-off command to the device and blocks execution until a boot-message is seen, because a boot-message
    /// is the indicator, that it is not off but in another sate that is recognized by the discoverer.
    /// </summary>
    /// <param name="device"><see cref="Device"/> instance to set off.</param>
    /// <param name="isConnectedVZ"></param>
    /// <returns>True if device was set to OFF, or False if device is still streaming from boot messages.</returns>
    public async Task<bool> RequestShutdownStateTransition(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false)
    {
        var result = false;

        try
        {
            RequestStateTransition(Trigger.PowerTurningOff, device);

            result = await WaitUntilOffline(device, cancellationToken, isConnectedVZ);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, device.LOG_FORMAT + " Unexpected exception occurred", device.SerialNumber, device.Address, device.Description);
        }
        finally
        {
            // Nested ternary: success gives VZConnectedOff for a connected VZ and ShuttedDown
            // otherwise; failure or an exception gives Cancel. It sits in finally so an outcome
            // trigger is always fired.
            RequestStateTransition(result ? isConnectedVZ ? Trigger.VZConnectedOff : Trigger.ShuttedDown : Trigger.Cancel, device!);
        }
        return result;
    }

    /// <summary>
    /// Sends the reboot-command over the transport and blocks execution until a boot-message from the machine is seen and its then in a state
    /// that is recognized by the discoverer again.
    /// </summary>
    /// <param name="device">The <see cref="DeviceType"/> that was selected by detecting the first message of the device</param>
    /// <returns>True if device was set to RUNNING, or False if device is still streaming</returns>
    public async Task<bool> RequestRestartStateTransition(Device device, CancellationToken cancellationToken)
    {
        // Waits for online only after a confirmed shutdown. Both steps target the device itself,
        // not a connected VZ.
        var result = await RequestShutdownStateTransition(device, cancellationToken);
        if (result)
        {
            result = await WaitUntilOnline(device, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Blocks until the current <see cref="DeviceType"/>-instance responds with responses that reflects the
    /// transition into shutdown/power-off state.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> to test if it is offline</param>
    /// <param name="isConnectedVZ"></param>
    /// <param name="timeout">Optional: Maximum waiting time in seconds</param>
    /// <returns>True if the device is offline or False if still responding</returns>
    public async Task<bool> WaitUntilOffline(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false, int? timeout = null)
    {
        return await CheckOnlineState(device, cancellationToken, false, timeout ?? TimeoutConst.REBOOT_TIMEOUT_SECONDS, isConnectedVZ);
    }

    /// <summary>
    /// Blocks until the current <see cref="Device"/>-instance responds with responses that reflects the
    /// transition into power-on state.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> to test if it is offline</param>
    /// <param name="isConnectedVZ"></param>
    /// <param name="timeout">Optional: Maximum waiting time in seconds</param>
    /// <returns>True if the device ready or False if still booting</returns>
    public async Task<bool> WaitUntilOnline(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false, int? timeout = null)
    {
        return await CheckOnlineState(device, cancellationToken, true, timeout ?? TimeoutConst.REBOOT_TIMEOUT_SECONDS, isConnectedVZ);
    }

    /// <summary>
    /// Subscribes a callback to the internal state-transitions but also adds it internally to allow cleaning up the subscriptions.
    /// </summary>
    /// <param name="subscriberName">A unique name for the subscriber callback. The callback can be replaced by using the same name again.</param>
    /// <param name="callback">The <see cref="Action{DeviceStateTransition}"/> to use with the transition stream.</param>
    /// <param name="onCompleted">An optional callback for calling when stream completes</param>
    public void SubscribeStateTransition(string subscriberName, Action<DeviceStateTransition> callback, Action? onCompleted = null)
    {
        // The dictionary is a plain Dictionary, so all access goes through this lock. A name that
        // is already registered is ignored, and the first callback stays subscribed.
        lock (_stateTransitionSubscribers)
        {
            if (_stateTransitionSubscribers.ContainsKey(subscriberName))
                return;

            IDisposable subscription;
            if (onCompleted == null)
                subscription = _stateTransitionStream.Subscribe(callback);
            else
                subscription = _stateTransitionStream.Subscribe(callback, onCompleted!);

            _stateTransitionSubscribers.Add(subscriberName, subscription);
        }
    }

    /// <summary>
    /// Polls every 500 ms while the machine is in state. It stops on leaving that state, on
    /// cancellation, or on disconnect unless handling is Ignore. An expectedNextState of
    /// UninitializedState accepts any next state, because the machine never rests there.
    /// </summary>
    public async Task<bool> WaitForStateLeave(Device device, OperatingState state,
        int initialDelay = 0,
        DisconnectEventHandling disconnectEventHandling = DisconnectEventHandling.Exit,
        CancellationToken? cancellationToken = null,
        OperatingState expectedNextState = OperatingState.UninitializedState)
    {
        if (initialDelay > 0)
            await Task.Delay(initialDelay);

        var stateMachine = GetStateMachine(device);
        var connectionError = false;
        var timeout = false;

        bool isConnected = true;
        _logger.LogDebug(device.LOG_FORMAT + $" away from <{state}> TO <{expectedNextState}> ({disconnectEventHandling}) starting ... ", device.SerialNumber, device.Address, device.Description);
        while (stateMachine.IsInState(state) && !connectionError && !timeout)
        {
            await Task.Delay(500);

            isConnected = device.IsMgmtHubDevice
                ? _webSocketConnectionManager.IsDeviceConnected(device.DeviceId)
                : device.CurrentStates.ConnectionState == ConnectionState.Established;

            connectionError = disconnectEventHandling != DisconnectEventHandling.Ignore && !isConnected;
            timeout = cancellationToken != null && cancellationToken.Value.IsCancellationRequested;
        }

        // Cancellation is checked first, so it wins over a disconnect seen at the same time.
        if (timeout)
        {
            _logger.LogWarning(device.LOG_FORMAT + $" away from <{state}> ({connectionError}/{timeout}) expired while waiting for the state-transition ", device.SerialNumber, device.Address, device.Description);
            return false;
        }

        // With Exit, a disconnect ends the wait and still returns true; only ExitWithError reports
        // it as a failure.
        if (disconnectEventHandling == DisconnectEventHandling.ExitWithError && !isConnected)
        {
            _logger.LogWarning(device.LOG_FORMAT + $" away from <{state}> ({connectionError}/{timeout}) disconnected unexpectedly while waiting for the state-transition", device.SerialNumber, device.Address, device.Description);
            return false;
        }

        if (expectedNextState != OperatingState.UninitializedState && !stateMachine.IsInState(expectedNextState))
        {
            _logger.LogWarning(device.LOG_FORMAT + $" away from <{state}> ({connectionError}/{timeout}) succeeded but current state <{stateMachine.State}> is not equal to expected state<{expectedNextState}>", device.SerialNumber, device.Address, device.Description);
            return false;
        }

        _logger.LogDebug(device.LOG_FORMAT + $" away from <{state}> ({connectionError}/{timeout}) succeeded, current state ist <{stateMachine.State}>", device.SerialNumber, device.Address, device.Description);
        return true;
    }

    /// <summary>
    /// Logs the new state-transition (only once) with event-log and NLOG.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> instance that contains the state to log.</param>
    /// <param name="connectionState">The <see cref="ConnectionState"/> this presumably belongs to.</param>
    /// <param name="operatingState">Optional: The state to log. If the parameter is ommited the current state from the statemachine for the device is used.</param>
    public void LogStateTransition(Device device, ConnectionState connectionState, OperatingState? operatingState = null)
    {
        // Deduplicates per device by the logged label. Disconnected always logs OFFLINE, mapped
        // states log their name, Busy and UninitializedState are skipped, and any other state logs
        // as ONLINE. Nothing is written when the label equals the last one stored.
        bool doNLogStateTransition = _loggingOptionsMonitor.CurrentValue.StateTransition;
        bool doLogEvent = _eventLogOptionsMonitor.CurrentValue.LogStateTransitions;
        if (!(doNLogStateTransition || doLogEvent))
            return;

        // Without an explicit state, this may create the device's machine through GetStateMachine.
        OperatingState? state = operatingState != null ? operatingState.Value : GetStateMachine(device)?.State;
        UserAction userAction;
        string logState;

        // Evaluate logging mask via rules:
        // 1) in offline always log "OFFLINE" whatever it maybe, this means SCREEN OFF, STANDBY...
        // 2) log the state if defined in _loggingStates
        if (connectionState == ConnectionState.Disconnected)
        {
            logState = "OFFLINE";
            userAction = UserAction.LostConnection;
        }
        else if (state != null && _loggingStates.TryGetValue(state.Value, out var loggingState))
        {
            logState = loggingState.Name;
            userAction = loggingState.UserAction;
        }
        else
        {
            // Busy: do not log
            if (state != null && state == OperatingState.Busy)
                return;

            // Uninitialized: do not log
            if (state != null && state == OperatingState.UninitializedState)
                return;

            // Online for all others 
            var onlineOne = _loggingStates[OperatingState.Online];
            logState = onlineOne.Name;
            userAction = onlineOne.UserAction;
        }

        bool hasDecentState = _recentStateTransitionLog.TryGetValue(device.DeviceId, out string? lastState);
        if (!hasDecentState || lastState != logState)
        {
            if (doLogEvent)
            {
                using var scope = _serviceScopeFactory.CreateScope();
                var eventLogger = scope.ServiceProvider.GetRequiredService<IEventLogger>();
                // On the first logged transition lastState is null, so the text ends after
                // "Previous state: ".
                eventLogger.Add(device.DeviceId, userAction, EventTrigger.StateTransition, EventResult.OK, "Previous state: " + lastState, string.Empty);
            }

            bool update = true; // avoid log OFFLINE twice
            if (doNLogStateTransition)
            {
                if (hasDecentState)
                    _logger.LogInformation(device.LOG_FORMAT + " STATE-TRANSITION <{lastState}> -> <{logState}> (OperatingState: {opState})", device.DeviceId, device.Address, device.Description, lastState, logState, state.HasValue ? (object)state.Value : "???");
                else
                {
                    // A first entry while disconnected is logged but not stored, so the next
                    // transition logs as initialized again. For example, OFFLINE then ONLINE gives
                    // two "initialized" lines and no OFFLINE -> ONLINE line. This applies only
                    // when the state-transition log option is on.
                    update = connectionState != ConnectionState.Disconnected;
                    _logger.LogInformation(device.LOG_FORMAT + " STATE-TRANSITION initialized with state <{logState}>", device.DeviceId, device.Address, device.Description, logState);
                }
            }

            if (update)
                _recentStateTransitionLog.AddOrUpdate(device.DeviceId, logState, (deviceId, recent) => logState);
        }
    }
}
