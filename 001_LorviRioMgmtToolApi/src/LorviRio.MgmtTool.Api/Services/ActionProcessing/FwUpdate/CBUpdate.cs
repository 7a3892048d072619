/*
 * Drives firmware updates for one device family by filling in the hooks of FWUpdateBase, each
 * delegating to a matching call on _cmds. Two firmware formats are handled. For raucb images, the
 * device fetches the file itself from a URL and reports a state that includes an Exception value.
 * For the other format, chunks are pushed to the device between a start and a stop command.
 * Progress comes either from polling the device state or from push events. A first push event
 * showing Updating ends the polling loop early.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

public class CBUpdate : FWUpdateBase
{
    public CBUpdate(
        ILogger<CBUpdate> logger,
        IFWFileService fWFileService,
        IRallaRenCommunicator rallaRenCommunicator,
        IOptions<DeviceManagementConfig> options,
        IOptions<FirmwareManagementConfig> fwMgmtOptions,
        IDeviceStateService deviceStateService,
        Commands commands,
        IHostManager hostManager,
        IDeviceService deviceService,
        IPushService pushService) : base(
            logger,
            fWFileService,
            rallaRenCommunicator,
            options,
            fwMgmtOptions,
            deviceStateService,
            commands,
            hostManager,
            deviceService,
            pushService)
    {
    }

    /// <summary>
    /// Returns IsValid only when the query succeeded. A failed query returns at once with its
    /// CommResult copied and IsValid left unset. A timeout is logged and swallowed, so the poll
    /// loop below keeps running.
    /// </summary>
    protected override async Task<FailableProgressResult> TryIsUpdating(CancellationToken cancellationToken, Device dev)
    {
        FailableProgressResult rs = new();
        try
        {
            // IsRaucb picks which state query to use: the raucb query yields a struct with
            // UpdateStatus and Progress, the other yields a state in Value and a progress in
            // Value2.
            if (IsRaucb)
            {
                var result = await _cmds.GetCBRaucFWUpdateState(cancellationToken, dev, true);
                // Logged before the success check, so the null-conditionals keep this line from
                // throwing when no value came back.
                _logger.LogDebug("/S={serial} Received raucb state {State} ({Progress})", dev.SerialNumber, result.Value?.UpdateStatus, result.Value?.Progress);
                if (result.CommResult != CommResults.Success)
                {
                    rs.CommResult = result.CommResult;
                    return rs;
                }
                // The device counts as busy only while it reports Updating; any other status gives
                // IsBusy false with the reported progress.
                rs.IsBusy = result.Value.UpdateStatus == CBRaucFWUpdateState.Updating;
                rs.Progress = result.Value.Progress;
            }
            else
            {
                var result = await _cmds.GetCBFWUpdateState(cancellationToken, dev);
                _logger.LogDebug("/S={serial} Received state {State} ({Progress})", dev.SerialNumber, result.Value, result.Value2);
                if (result.CommResult != CommResults.Success)
                {
                    rs.CommResult = result.CommResult;
                    return rs;
                }
                // For the non-raucb format, busy means the device reports Programming.
                rs.IsBusy = result.Value == CBFWUpdateState.Programming;
                rs.Progress = result.Value2;
            }
            rs.IsValid = true;
        }
        catch (TaskCanceledException e)
        {
            _logger.LogInformation("/S={serial} returned with timeout: {Message}", dev.SerialNumber, e.Message);
        }

        return rs;
    }

    /// <summary>
    /// Only sets flags to true and never clears them. A MgmtHub device gets both flags. A raucb
    /// file on any device gets only CanDeviceDownload.
    /// </summary>
    protected override void Init(Device dev, Api.Models.FWFile file)
    {
        if (dev.IsMgmtHubDevice)
        {
            CanDevicePushStates = true;
        }
        if (file.IsRaucb || dev.IsMgmtHubDevice)
        {
            CanDeviceDownload = true;
        }
    }

    protected override async Task<CommResults> SetFWUpdateStart(CancellationToken cancellationToken, Device dev, uint filesize)
    {
        var result = await _cmds.SetCBFWUpdateStart(cancellationToken, dev, filesize);
        return result;
    }

    protected override async Task<CommResults> SetFWUpdateData(
        CancellationToken cancellationToken, Device dev, byte[] data, int timeout)
    {
        var result = await _cmds.SetCBFWUpdateData(cancellationToken, dev, data, timeout);
        return result;
    }

    protected override async Task<CommResults> SetFWUpdateDataStop(CancellationToken cancellationToken, Device dev)
    {
        var result = await _cmds.SetCBFWUpdateDataStop(cancellationToken, dev);
        return result;
    }

    /// <summary>
    /// Waits until the device is seen programming, by whichever of two sources comes first: a push
    /// event for this serial with state Updating, or a poll that returns a valid busy state. The
    /// subscription is disposed when the method returns.
    /// </summary>
    protected override async Task PollForUpdating(CancellationToken cancellationToken, Device dev)
    {
        bool pushedUpdating = false;
        using var updating = _pushService.FwProgrammingSubject
            .Where(x => x.Serial == dev.SerialNumber)
            .Subscribe(e =>
            {
                if (e.State == FWUpdateState.Updating)
                {
                    ReportProgress(dev, e.Progress, Trigger.FirmwareProgramming);
                    pushedUpdating = true;
                }
            });

        // The loop condition ends quietly on cancellation, while cancellation during Task.Delay
        // throws TaskCanceledException to the caller.
        while (!cancellationToken.IsCancellationRequested && !pushedUpdating)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each poll gets its own short-lived token source, disposed at the end of the
            // iteration, so one timed-out query does not cancel later attempts.
            using var shortCTS = NewCommunicationCTS(false);
            var state = await TryIsUpdating(shortCTS.Token, dev);
            if (state.IsValid && state.IsBusy)
            {
                return;
            }
            await Task.Delay(POLLING_WAIT_MS, cancellationToken);
        }
    }

    protected override async Task<CommResults> DownloadRaucb(Device device, CancellationToken cancellationToken, string url)
    {
        // start raucb download
        var result = await _cmds.CBRaucFirmwareDownload(device, cancellationToken, url);
        return result;
    }

    /// <summary>
    /// Unlike the raucb download, this one also passes the firmware version to the device.
    /// </summary>
    protected override async Task<CommResults> DownloadWgz(Device device, CancellationToken cancellationToken, string url, string fwVersion)
    {
        // start wgz download
        var result = await _cmds.CBFirmwareDownload(device, cancellationToken, url, fwVersion);
        return result;
    }

    /// <summary>
    /// Reads the raucb state and maps it to download progress. A failed query or an Exception
    /// status throws FwUpdateFailedException. Programming means the download is finished, so IsBusy
    /// becomes false. Any other status stays busy; for example, status Updating with progress 40
    /// gives Progress 40 and IsBusy true.
    /// </summary>
    protected override async Task<ProgressResult> IsDownloading(CancellationToken cancellationToken, Device dev)
    {
        var communicationResult = await _cmds.GetCBRaucFWUpdateState(cancellationToken, dev, true);
        if (communicationResult.CommResult != CommResults.Success)
        {
            _logger.LogWarning("/S={serial} CommResult: {commResult}. FWUpdate FAILED",
                dev.Key, communicationResult.CommResult);
            throw new FwUpdateFailedException("FW Update Failed while fetching download progress!");
        }
        if (communicationResult.Value.UpdateStatus == CBRaucFWUpdateState.Exception)
        {
            _logger.LogWarning("/S={serial} Received ss={sourceStatus}, version={version}, us=<{updateState}>, progress={progress}. FWUpdate FAILED.",
                dev.Key, communicationResult.Value?.SourceStatus, communicationResult.Value?.Version, communicationResult.Value?.UpdateStatus, communicationResult.Value?.Progress);
            throw new FwUpdateFailedException("FW Update Failed, received UpdateStatus");
        }

        // Progress is taken as reported even on the finishing Programming status.
        int progress = communicationResult.Value.Progress;
        ProgressResult result = new()
        {
            Progress = progress,
            IsBusy = true
        };

        if (communicationResult.Value.UpdateStatus == CBRaucFWUpdateState.Programming)
        {
            _logger.LogInformation("/S={serial} Received ss={sourceStatus}, version={version}, us=<{updateState}>, progress={progress}. FWUpdate FINSHED.",
                dev.Key, communicationResult.Value?.SourceStatus, communicationResult.Value?.Version, communicationResult.Value?.UpdateStatus, communicationResult.Value?.Progress);
            result.IsBusy = false;
        }

        return result;
    }
}
