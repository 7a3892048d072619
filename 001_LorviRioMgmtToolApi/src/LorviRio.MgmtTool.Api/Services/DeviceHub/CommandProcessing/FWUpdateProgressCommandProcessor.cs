/*
 * Translates a device's firmware-update callback into a programming progress event on the push
 * service. Process checks the first parameter against CBFWUpdateState, and Map converts it to the
 * service-side FWUpdateState. OnNext then publishes it with the second parameter as progress, and
 * the RAUC subclass reuses the same OnNext path. False is returned only for an undefined state;
 * with fewer than two parameters nothing is published, yet true is still returned.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
  public class FWUpdateProgressCommandProcessor : ClientCommandProcessorBase, IClientCommandProcessor
  {
    protected readonly IPushService _pushService;

    public override Cmd Command => Cmd.FW_UPDATE_CB;
    protected ILogger _logger;
    public FWUpdateProgressCommandProcessor(ILogger<FWUpdateProgressCommandProcessor> logger, IPushService pushService)
    {
      _pushService = pushService;
      _logger = logger;
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      // The command and its parameter list are not null-checked here, unlike the download
      // processor.
      if (cmd.Param.Length >= 2)
      {
        if (Enum.IsDefined(typeof(CBFWUpdateState), cmd.Param[0]))
        {
          var updateState = (CBFWUpdateState)cmd.Param[0];
          var progress = cmd.Param[1];

          _logger.LogDebug("/S={serial} Received fw-update state <{state}> with progress <{progress}>", deviceId, updateState, progress);
          
          OnNext(deviceId, Map(updateState), progress);
        }
        else
          return Task.FromResult(false);
      }
      // Reached both after publishing and when there are fewer than two parameters.
      return Task.FromResult(true);
    }

    /// <summary>
    /// Maps each listed member to the same-named FWUpdateState. Process only calls it with defined
    /// values, so the default throw is reached only by a defined member not listed here.
    /// </summary>
    private FWUpdateState Map(CBFWUpdateState updateState)
    {
      switch (updateState)
      {
        case CBFWUpdateState.Updating:
          return FWUpdateState.Updating;
        case CBFWUpdateState.Uploading:
          return FWUpdateState.Uploading;
        case CBFWUpdateState.Verify:
          return FWUpdateState.Verify;
        case CBFWUpdateState.Idle:
          return FWUpdateState.Idle;
        case CBFWUpdateState.Failed:
          return FWUpdateState.Failed;
        case CBFWUpdateState.Finished:
          return FWUpdateState.Finished;
        default:
          throw new InvalidEnumArgumentException(nameof(updateState), (int)updateState, typeof(CBFWUpdateState));
      }
    }

    /// <summary>
    /// Protected so subclasses publish to the same subject with the same event shape.
    /// </summary>
    protected void OnNext(string deviceId, FWUpdateState updateState, int progress)
    {
      _pushService.FwProgrammingSubject.OnNext(new FwProgrammingEvent()
      {
        Serial = deviceId,
        Progress = progress,
        State = updateState
      });
    }
  }
}
