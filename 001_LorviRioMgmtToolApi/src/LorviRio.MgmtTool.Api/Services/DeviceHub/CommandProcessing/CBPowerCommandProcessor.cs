/*
 * Handles a device's power callback. It stores the reported power value in the device's command
 * history as a successful result. It then asks the state service to re-evaluate the device with
 * the generic push trigger rather than a power-specific one, and always reports the callback as
 * handled.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
  public class CBPowerCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
  {
    private readonly ILogger<CBPowerCommandProcessor> _logger;
    private readonly IDeviceService _deviceService;
    private readonly IDeviceStateService _deviceStateService;
    private readonly Commands _cmds;

    public override Cmd Command => Cmd.CB_POWER;

    public CBPowerCommandProcessor(ILogger<CBPowerCommandProcessor> logger, IDeviceService deviceService, IDeviceStateService deviceStateService, Commands cmds)
    {
      _logger = logger;
      _deviceService = deviceService;
      _deviceStateService = deviceStateService;
      _cmds = cmds;
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      var device = _deviceService.Get(deviceId);
      // The first parameter is read without a length check, so an empty parameter list fails here,
      // after the device lookup and before anything is recorded.
      var cbPower = (CBPower)cmd.Param[0];
      _cmds.AddToHistory(device, typeof(CommandResult<CBPower>), new CommandResult<CBPower>(CommResults.Success, cbPower));

      _logger.LogDebug("/S={serial} Received power={power}", deviceId, cbPower);
      // The power value is only logged and stored; the transition trigger does not depend on it.
      _deviceStateService.RequestStateTransition(Trigger.EvaluateByPush, device);
      return Task.FromResult(true);
    }
  }
}
