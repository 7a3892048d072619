/*
 * Turns a firmware web-update callback into a download progress event on the push service's
 * downloading subject. Only a command with at least two parameters, whose first is a defined
 * CBFWWebUpdateState value, is published and answered with true. Anything else, including a null
 * command or a null parameter list, returns false and publishes nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
  public class FWDownloadProgressCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
  {
    private readonly IPushService _pushService;

    public override Cmd Command => Cmd.FW_WEB_UPDATE_CB;
    protected ILogger _logger;
    public FWDownloadProgressCommandProcessor(ILogger<FWDownloadProgressCommandProcessor> logger, IPushService pushService)
    {
      _pushService = pushService;
      _logger = logger;
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      if (cmd?.Param != null && cmd.Param.Length >= 2 && Enum.IsDefined(typeof(CBFWWebUpdateState), cmd.Param[0]))
      {
        var updateState = (CBFWWebUpdateState)cmd.Param[0];
        // The second parameter is passed through as progress without any range check.
        var progress = cmd.Param[1];

        _logger.LogDebug("/S={serial} Received fw-download progress <{updateState}/{progress}>",
          deviceId, updateState, progress);

        // Serial carries the device id, so subscribers can tell apart progress events from
        // different devices.
        _pushService.FwDownloadingSubject.OnNext(new FwDownloadProgressEvent
        {
          Serial = deviceId,
          Progress = progress,
          State = updateState
        });
        return Task.FromResult(true);
      }
      return Task.FromResult(false);
    }
  }
}
