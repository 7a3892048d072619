/*
 * Collects logfiles from the selected devices through the logfile service, with a configured
 * timeout and without marking the devices busy.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class DownloadLogfileProcessor : ActionProcessorBase, IDownloadLogfileProcessor
{
    private readonly ILogfileService _logfileService;
    /// <summary>
    /// The configured timeout is in seconds, so a GetLogfileTimeoutSec of 30 gives 30000 ms.
    /// </summary>
    public override int TotalTimeoutMilliseconds => _config.GetLogfileTimeoutSec * 1000;
    public override bool IsBusyDuringAction => false;

    public DownloadLogfileProcessor(ILogger<DownloadLogfileProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, ILogfileService logfileService) : base(logger, deviceService, cmds, options)
    {
        _logfileService = logfileService;
    }

    protected async override Task<List<ProcessorResult>> Start()
    {
        // The action id becomes the tag passed to the logfile service; without an id the tag is
        // empty.
        string tag = _context.ActionId.HasValue ? _context.ActionId.Value.ToString() : string.Empty;

        // The service's results are returned unchanged, and the base class's total cancellation
        // token is passed through so the service can be cancelled along with the action.
        var results = await _logfileService.GetLogfiles(_totalCancToken, tag, GetDevices());
        return results;
    }
}
