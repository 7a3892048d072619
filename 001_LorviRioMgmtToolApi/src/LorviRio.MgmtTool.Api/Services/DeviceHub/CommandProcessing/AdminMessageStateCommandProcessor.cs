/*
 * Handles a device's admin-message state callback. It reads the reported state from the first
 * command parameter and records it in the device's command history as a successful result. It then
 * asks the device state service for an on or off transition and always reports the callback as
 * handled.
 */
using Microsoft.Extensions.Logging;
using NCrontab;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
  public class AdminMessageStateCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
  {
    private readonly IDeviceStateService _deviceStateService;
    private readonly IDeviceService _deviceService;
    private readonly Commands _cmds;

    public override Cmd Command => Cmd.ADMIN_MSG_STATE_CB;
    protected ILogger _logger;
    public AdminMessageStateCommandProcessor(ILogger<AdminMessageStateCommandProcessor> logger,
      IDeviceService deviceService, IDeviceStateService deviceStateService, Commands cmds)
    {
      _deviceService = deviceService;
      _deviceStateService = deviceStateService;
      _logger = logger;
      _cmds = cmds;
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      // Only the exact Off value selects the off trigger; any other value of the first parameter,
      // including one outside the enum, selects the on trigger.
      var cbMsgState = (CBAdminMessageState)cmd.Param[0];
      var trigger = cbMsgState == CBAdminMessageState.Off
        ? Trigger.AdmMsgOff
        : Trigger.AdmMsgOn;

      if (trigger != Trigger.EvaluateByPush)
        _logger.LogInformation("/S={serial}/SC={socketId} Received AdminMessage state", deviceId, socketId);

      var device = _deviceService.Get(deviceId);
      // The history entry is written before the transition request, so it holds the reported state
      // by the time the state service is asked to act.
      _cmds.AddToHistory(device, typeof(CommandResult<CBAdminMessageState>), new CommandResult<CBAdminMessageState>(CommResults.Success, cbMsgState));
      _deviceStateService.RequestStateTransition(trigger, device);
      return Task.FromResult(true);
    }
  }
}
