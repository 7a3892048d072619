/*
 * Handles a device's power-down mode notification. The first parameter byte is read as the mode
 * and recorded in command history. It is then stored as the device's power-saving flag, and a
 * push-driven state evaluation is requested.
 */
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
    public class PowerDownModeCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
    {
        private readonly IDeviceStateService _deviceStateService;
        private readonly IDeviceService _deviceService;
        private readonly Commands _cmds;

        public override Cmd Command => Cmd.CBPowerDownModeNotification;

        public PowerDownModeCommandProcessor(IDeviceService deviceService, IDeviceStateService deviceStateService, Commands cmds)
        {
            _deviceService = deviceService;
            _deviceStateService = deviceStateService;
            _cmds = cmds;
        }

        public override async Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
        {
            var device = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);

            // Notifications from devices not found in the database are dropped but still reported
            // as handled.
            if (device is null)
            {
                return true;
            }

            var powerDownMode = (CBPowerDownMode)cmd.Param[0];

            _cmds.AddToHistory(device, typeof(CommandResult<CBPowerDownMode>), new CommandResult<CBPowerDownMode>(CommResults.Success, powerDownMode));
            // Power saving counts as enabled only for FullPowerDown; every other mode stores
            // false.
            await _deviceService.UpdateFlatDeviceAsync(device.SerialNumber!, d => d.IsPowerSavingEnabled = powerDownMode == CBPowerDownMode.FullPowerDown);
            _deviceStateService.RequestStateTransition(Trigger.EvaluateByPush, device, null, 0, false);

            return true;
        }
    }
}
