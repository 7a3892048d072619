/*
 * Handles the RAUC variant of the firmware-update callback. It keeps the base processor's
 * publishing path but reads its own parameter layout. Parameters are parsed into a
 * CBRaucFWUpdateStatusResponse; on success the update status is mapped to FWUpdateState and
 * published with the parsed progress, returning true. A failed parse returns false silently, while
 * an exception from parsing, mapping or publishing is logged as a warning and also yields false.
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
  public class FWUpdateRaucProgressCommandProcessor : FWUpdateProgressCommandProcessor
  {
    public override Cmd Command => Cmd.FW_UPDATE_RAUC_CB;
    public FWUpdateRaucProgressCommandProcessor(ILogger<FWUpdateRaucProgressCommandProcessor> logger, IPushService pushService) : base(logger, pushService)
    {
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      // The whole command is traced before parsing, so a malformed callback is still visible at
      // trace level.
      _logger.LogTrace("/S={serial} Received fw-update state, cmd: <{cmd}>", deviceId, cmd);

      try
      {
        if (CBRaucFWUpdateStatusResponse.TryParse(cmd.Param, out var updateResp))
        {
          _logger.LogDebug("/S={serial} Received fw-update state <{sourceState}/{updateState}> with progress <{progress}>", deviceId, updateResp.SourceStatus, updateResp.UpdateStatus, updateResp.Progress);

          // Progress comes from the parsed response rather than from a fixed parameter position,
          // as it does in the base class.
          OnNext(deviceId, Map(updateResp.UpdateStatus), updateResp.Progress); return Task.FromResult(true);
        }
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "/S={serial} Received fw-update state for rauc resulted in error", deviceId);
      }
      return Task.FromResult(false);
    }

    /// <summary>
    /// This private Map belongs to this class alone, since the base Map is private too. It adds
    /// UpdatingSubComponents and has no Verify case. An unlisted value throws, which the try in
    /// Process catches and turns into false.
    /// </summary>
    private FWUpdateState Map(CBRaucFWUpdateState updateState)
    {
      switch (updateState)
      {
        case CBRaucFWUpdateState.Updating:
          return FWUpdateState.Updating;
        case CBRaucFWUpdateState.Uploading:
          return FWUpdateState.Uploading;
        case CBRaucFWUpdateState.UpdatingSubComponents:
          return FWUpdateState.UpdatingSubComponents;
        case CBRaucFWUpdateState.Idle:
          return FWUpdateState.Idle;
        case CBRaucFWUpdateState.Failed:
          return FWUpdateState.Failed;
        case CBRaucFWUpdateState.Finished:
          return FWUpdateState.Finished;
        default:
          throw new InvalidEnumArgumentException(nameof(updateState), (int)updateState, typeof(CBFWUpdateState));
      }
    }

  }
}
