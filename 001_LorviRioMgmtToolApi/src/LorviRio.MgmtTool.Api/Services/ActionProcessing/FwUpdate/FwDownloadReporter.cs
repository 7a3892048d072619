/*
 * Records firmware file downloads per device serial and turns each served byte range into a
 * percentage. It publishes a push event each time the whole-number percentage rises.
 * ReportDownload creates or updates one FwDownloadProgress per serial. A timer, started by Init,
 * removes entries that have been idle for 30 seconds and logs those that stopped below 100 %. Init
 * must be called before any cleanup happens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

public class FwDownloadReporter : IFwDownloadReporter
{
    private readonly ILogger _logger;
    private readonly ILifetimeService _lifetimeService;
    private readonly IPushService _pushService;

    private Timer _timer;
    private int _interval;
    /// <summary>
    /// Keyed by serial number, so a device has only one progress entry; a new download by the same
    /// serial within the idle window continues the old entry.
    /// </summary>
    private ConcurrentDictionary<string, FwDownloadProgress> _progress = [];

    public FwDownloadReporter(
        ILogger<FwDownloadReporter> logger,
        ILifetimeService lifetimeService,
        IPushService pushService,
        IOptions<FirmwareManagementConfig> options)
    {
        _logger = logger;
        _lifetimeService = lifetimeService;
        _pushService = pushService;

        // The cleanup period in seconds comes from configuration. The idle threshold used inside
        // Cleanup is a fixed 30 seconds.
        _interval = options.Value.DownloadingFWProgressTimeoutInSec;
    }

    /// <summary>
    /// Init timer and add cleanup callback on lifetime stop
    /// </summary>
    public void Init()
    {
        // The first cleanup runs 10 seconds after Init, then every _interval seconds. The timer is
        // disposed when the lifetime service fires its stop callback.
        _timer = new Timer(Cleanup, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(_interval));
        _lifetimeService.Register(() =>
        {
            _logger.LogInformation("Stop cleanup timer!");
            _timer.Dispose();
        });
    }

    /// <summary>
    /// Remove entries not accessed within the last 30 seconds
    /// </summary>
    /// <param name="state"></param>
    private void Cleanup(object state)
    {
        var threshDate = DateTime.UtcNow.AddSeconds(-30);
        var itemsToRemove = _progress.Values.Where(x => x.LastAccess < threshDate).ToList();
        foreach (var item in itemsToRemove)
        {
            // An entry that never reached 100 % is logged as a timeout warning; a completed one
            // only as debug.
            if (item.LastReportedProgress < 100)
            {
                _logger.LogWarning("/S={serial} Downloading fw-file {percent} TIMEOUT (byte: {byte})",
                    item.SerialNr, item.LastReportedProgress, item.CurrentByte);
            }
            else
            {
                _logger.LogDebug("/S={serial} Downloading fw-file {percent} CLEANUP",
                    item.SerialNr, item.LastReportedProgress);
            }
            _progress.TryRemove(item.SerialNr, out _);
        }
    }

    /// <summary>
    /// The file size is read from disk on each call and is the total used for a new entry.
    /// </summary>
    public void ReportDownload(string serialNr, Api.Models.FWFile fwFile, long start, long? end)
    {
        var fileInfo = new FileInfo(fwFile.FullPath);
        // A null end means the request runs to the last byte. For a 1000-byte file, start 200 and
        // no end give the range 200–999.
        end ??= fileInfo.Length - 1;

        // Add new entry
        if (!_progress.TryGetValue(serialNr, out var progress))
        {
            progress = new FwDownloadProgress(fileInfo.Length)
            {
                CurrentByte = start,
                SerialNr = serialNr,
                StartedAt = DateTime.UtcNow
            };
            _progress.TryAdd(serialNr, progress);
        }

        // Update progress
        progress.LastAccess = DateTime.UtcNow;
        // CurrentByte holds the end of the most recent request, not the highest byte fetched.
        progress.CurrentByte = end.Value;
        progress.AddRange(start, end.Value);

        // The percentage is truncated, so 99.9 % reports as 99 and 100 appears only once every
        // byte is covered.
        var currentProgress = (int)progress.GetProgressPercentage();
        _logger.LogTrace("/S={serial} Downloading fw-file at {percent} % [ {start} - {end} ]",
             serialNr, currentProgress, start, end);

        // Only increases are logged at this level and published, so repeated or lower values cause
        // no push event.
        if (currentProgress <= progress.LastReportedProgress) return;

        // The first report and completion are logged as Information; steps in between only as
        // Debug.
        _logger.Log((currentProgress == 100 || progress.LastReportedProgress < 0) ? LogLevel.Information : LogLevel.Debug,
            "/S={serial} Downloading fw-file {progress} [ {start} - {end} ]", serialNr, currentProgress, start, end);

        PublishProgress(serialNr, currentProgress);

        progress.LastReportedProgress = currentProgress;
    }

    /// <summary>
    /// Publish progress to the device via push messages
    /// </summary>
    /// <param name="serialNr"></param>
    /// <param name="progress"></param>
    private void PublishProgress(string serialNr, int progress)
    {
        // OnNext runs subscribers synchronously, so a subscriber that throws is logged here
        // instead of failing the download request.
        try
        {
            _pushService.FwDownloadingSubject.OnNext(new FwDownloadProgressEvent
            {
                Progress = progress,
                Serial = serialNr,
                State = CBFWWebUpdateState.Downloading
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "/S={serial} Downloading fw-file {progress}. Publish of Progress failed", serialNr, progress);
        }
    }
}
