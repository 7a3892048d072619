/*
 * Runs the scheduled power-up task by splitting the target devices by their stored state.
 * Reachable devices in standby or unknown state get the PowerUp action, and devices marked offline
 * get a WakeOnLan action instead. Both result lists are merged into one ActionTriggerResult. The
 * runner relaxes the inherited checks: communication prerequisites always pass, and offline
 * devices skip the login check.
 */
using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners
{
    public class PowerUpTaskRunner : TaskRunner
    {
        protected override Dal.Enums.TaskAction TaskAction { get; set; } = Dal.Enums.TaskAction.PowerUp;

        protected override UserAction UserAction { get; set; } = UserAction.PowerUp;

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, there are three alternatives. Offline with
        /// Standby passes through the second one. Offline with PotentiallyOffline fails all three
        /// unless the state were Off under ForceExecution.
        /// </summary>
        protected override bool IsActionAllowed(OperatingState operatingState, ConnectionState connectionState)
            => (connectionState == ConnectionState.Offline && operatingState != OperatingState.PotentiallyOffline)
            || operatingState is OperatingState.InfotainmentMode or OperatingState.Standby or OperatingState.Unknown
            || (ForceExecution && operatingState == OperatingState.Off);

        protected override DeviceTypeCapability RequiredCapability { get; set; } = DeviceTypeCapability.PowerUp;

        public PowerUpTaskRunner(
            IServiceScopeFactory scopeFactory,
            IRallaRenCommunicator rallaRenCommunicator,
            IHubContext<WebAppHub, IWebAppHubClient> hubContext,
            IDeviceService deviceService,
            IMapper mapper,
            ILogger<PowerUpTaskRunner> logger,
            IOptionsMonitor<DeviceManagementConfig> options)
            : base(scopeFactory, rallaRenCommunicator, hubContext, deviceService, mapper, logger, options)
        {
        }

        /// <summary>
        /// Only devices that are in standby, in an unknown state or flagged offline are listed. An
        /// online device in InfotainmentMode, for example, is allowed by IsActionAllowed but left
        /// out of this id list.
        /// </summary>
        public override object GetTaskPayload(List<string> deviceIds)
        {
            var devices = _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties);

            PayloadBaseDto payload = new()
            {
                DeviceIds = devices.Where(d => d.CurrentStates.OperatingState == OperatingState.Standby 
                                                || d.CurrentStates.OperatingState == OperatingState.Unknown
                                                || d.CurrentStates.ConnectionState == ConnectionState.Offline).Select(d => d.DeviceId).ToList()
            };

            return payload;
        }

        /// <summary>
        /// Every device is accepted, so this check never removes a device from a power-up, whatever
        /// its state.
        /// </summary>
        protected override bool MeetsCommunicationPrerequisits(Device device)
        {
            return true;
        }

        protected override async Task<AccessPermittedResult> VerifyDeviceLogin(Device device, bool withPasswordFallback)
        {
            // override wip password fallback strategy for poweron devices because other than in other tasks the connectionstate might be flagged as offline but the device responds anyway
            if (device.CurrentStates.ConnectionState != ConnectionState.Offline)
            {
                // Online devices go through the inherited login check with the caller's fallback
                // flag. Offline devices fall through to an unconditional grant without the device
                // being contacted.
                AccessPermittedResult result = await base.VerifyDeviceLogin(device, withPasswordFallback);

                return result;
            }

            return AccessPermittedResult.Granted;
        }

        protected override async Task<ActionTriggerResult> TriggerActionDelegator(IActionDelegator actionDelegator, List<string> deviceIds)
        {
            // Collects the results of both branches below, so one task can report the standby
            // power-ups and the wake-on-LAN sends together.
            List<Api.Services.ActionProcessing.Models.ProcessorResult> results = new();

            var devices = _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties);

            // Offline devices are excluded here even when they are in standby or unknown, so no
            // device receives both PowerUp and WakeOnLan.
            var standByDeviceIds = devices.Where(d => d.CurrentStates.OperatingState == OperatingState.Standby 
                                                || d.CurrentStates.OperatingState == OperatingState.Unknown)
                                                .Where(d => d.CurrentStates.ConnectionState != ConnectionState.Offline).Select(d => d.DeviceId).ToList();

            //powerup standby devices
            if (standByDeviceIds.Count > 0)
            {
                // This branch always passes false for forced execution, ignoring ForceExecution,
                // and a null result from the delegator counts as an empty list.
                results.AddRange(await actionDelegator.Run(UserAction, new(Payload: new PayloadBaseDto { DeviceIds = standByDeviceIds }), false) ?? []);
            }

            // Every offline device goes to wake-on-LAN whatever its operating state, including
            // states that never reached the PowerUp branch.
            var offlineDeviceIds = devices.Where(d => d.CurrentStates.ConnectionState == ConnectionState.Offline).Select(d => d.DeviceId).ToList();

            //wol offline devices
            if (offlineDeviceIds.Count > 0)
            {
                // WaitForOnline is false, so this branch does not wait for the devices to come
                // online. Unlike the PowerUp branch, ForceExecution is passed through here.
                results.AddRange(await actionDelegator.Run(UserAction.WakeOnLan, new(Payload: new WakeOnLanActionPayloadDto { DeviceIds = offlineDeviceIds, WaitForOnline = false }), ForceExecution) ?? []);
            }
            return new()
            {
                Results = results,
                Action = UserAction,
                Payload = GetTaskPayload(deviceIds),
            };
        }
    }
}
