/*
 * Device operating-state control: it polls states, turns device readings into triggers, requests
 * state transitions, and waits for a device to come online, go offline or leave a state. Callers
 * can subscribe to transitions by name. Most methods take a CancellationToken, and
 * WaitForStateLeave takes it as optional.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceStateService {
    Task PollDeviceStates(List<Device> devices, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a nullable Trigger, so no trigger at all is a possible result; the synchronous
    /// overload below accepts such a value directly.
    /// </summary>
    Task<Trigger?> UpdateCBStateTriggerFromDevice(CancellationToken cancellationToken, Device dev);
    Task<bool> UpdateCBDeviceStates(CancellationToken cancellationToken, Device device);

    bool UpdateCBDeviceStates(Trigger? state, Device dev);

    /// <summary>
    /// progress defaults to 0 and force to false, and the method returns the resulting
    /// OperatingState.
    /// </summary>
    OperatingState RequestStateTransition(Trigger trigger, Device device, UserAction? action = null, int? progress = 0, bool force = false);

    Task<bool> RequestShutdownStateTransition(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false);
    Task<bool> RequestRestartStateTransition(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// The timeout is nullable in both wait methods, so callers may leave it unset.
    /// </summary>
    Task<bool> WaitUntilOnline(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false, int? timeout = null);
    Task<bool> WaitUntilOffline(Device device, CancellationToken cancellationToken, bool isConnectedVZ = false, int? timeout = null);

    bool IsUserActionAllowed(Trigger trigger, Device device, UserAction action, bool forceExecution);

    void SubscribeStateTransition(string subscriberName, Action<DeviceStateTransition> callback, Action onCompleted = default);
    /// <summary>
    /// By default there is no initial delay, a disconnect is handled with Exit, no token is given,
    /// and expectedNextState is the OperatingState default.
    /// </summary>
    Task<bool> WaitForStateLeave(Device device, OperatingState state, int initialDelay = 0,
                                 DisconnectEventHandling disconnectEventHandling = DisconnectEventHandling.Exit,
                                 CancellationToken? cancellationToken = null, OperatingState expectedNextState = default);

    void LogStateTransition(Device device, ConnectionState connectionState, OperatingState? operatingState = null);
}
