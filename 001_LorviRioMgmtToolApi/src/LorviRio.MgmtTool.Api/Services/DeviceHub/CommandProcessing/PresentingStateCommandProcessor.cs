/*
 * Handles a presentation state notification from a device. Error replies are acknowledged without
 * any action. Otherwise the first parameter byte is read as the presenting state, recorded in
 * command history and turned into a trigger for the device state machine.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
    public class PresentingStateCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
    {
        private readonly IDeviceStateService _deviceStateService;
        private readonly IDeviceService _deviceService;
        private readonly Commands _cmds;
        protected ILogger _logger;

        public override Cmd Command => Cmd.CBDiaPresentationSetState;

        public PresentingStateCommandProcessor(ILogger<PresentingStateCommandProcessor> logger, IDeviceService deviceService, IDeviceStateService deviceStateService, Commands cmds)
        {
            _deviceService = deviceService;
            _deviceStateService = deviceStateService;
            _cmds = cmds;
            _logger = logger;
        }

        /// <summary>
        /// Nothing here is awaited, so results are returned as completed tasks, and every path
        /// reports the command as handled.
        /// </summary>
        public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
        {
            if (cmd.IsErrorReply)
            {
                return Task.FromResult(true);
            }

            var presentingState = (CBPresentingState)cmd.Param![0];
            // Only Started maps to Trigger.Start, which is also the only case logged at
            // information level; every other state requests a push-driven evaluation.
            var stateTrigger = presentingState == CBPresentingState.Started ? Trigger.Start : Trigger.EvaluateByPush;

            if(stateTrigger != Trigger.EvaluateByPush)
            {
                _logger.LogInformation("/S={serial}/SC={socketId} Received Presenting state", deviceId, socketId);
            }
            var device = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);

            _cmds.AddToHistory(device, typeof(CommandResult<CBPresentingState>), new CommandResult<CBPresentingState>(CommResults.Success, presentingState));

            _deviceStateService.RequestStateTransition(stateTrigger, device, null, 0, false);

            return Task.FromResult(true);
        }
    }
}
