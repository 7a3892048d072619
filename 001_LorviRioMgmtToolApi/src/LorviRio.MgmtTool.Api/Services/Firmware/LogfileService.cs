/*
 * Collects log files from a set of devices into one zip archive per action, and later returns that
 * archive's path. GetLogfiles first claims every device's serial number in a shared in-progress
 * map, guarded by an auto-reset event, so a second request for a busy device fails instead of
 * running twice; a finally block releases the claim once all downloads end. Each device is told to
 * start generating its log, polled until generation reports Running or Ready, downloaded to a
 * temporary file, and copied into the shared archive. Init must run first: it creates the archive
 * directory and starts an hourly task that deletes archives older than two hours.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.Firmware {
    public class LogfileService : MtBaseService, ILogfileService
    {
        private readonly Commands                                        _commands;
        private readonly IDeviceStateService                             _deviceStateService;
        private readonly IOptionsMonitor<DeviceManagementConfig> _options;
        /// <summary>
        /// Used as a set of serial numbers whose download is running; every value added is null and
        /// only the keys matter. It is read and changed only after waiting on _autoResetEvent.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task>              _currentDownloads = new();

        /// <summary>
        /// Starts signalled so the first caller passes; each wait resets it and the matching
        /// finally sets it again, letting one caller at a time check or change _currentDownloads.
        /// </summary>
        private AutoResetEvent? _autoResetEvent = new(true);

        public LogfileService(ILogger<LogfileService>                   logger, Commands commands,
                              IDeviceStateService   deviceStateService, IOptionsMonitor<DeviceManagementConfig> options)
            : base(logger)
        {
            _commands           = commands;
            _deviceStateService = deviceStateService;
            _options            = options;
        }

        public void Init(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(GetLogArchiveDirectory());
            CleanupLogArchives();

            // Init creates the directory and cleans up once synchronously, then this loop repeats
            // the cleanup in the background until the token is cancelled.
            Task.Run(async () =>
                     {
                         try
                         {
                             while (!cancellationToken.IsCancellationRequested)
                             {
                                 // Task.Delay is not given the token, so cancellation is noticed
                                 // only after the current hour-long wait ends.
                                 await Task.Delay(TimeSpan.FromHours(1));
                                 _logger.LogDebug("Start cleanup of log-archives directory ...");

                                 CleanupLogArchives();
                             }
                         } catch (TaskCanceledException)
                         {
                             _logger.LogDebug("Graceful exit of endless loop");
                         } catch (Exception e)
                         {
                             _logger.LogError(e, "Unexpected exit of endless loop");
                         }
                     });
        }

        private void CleanupLogArchives()
        {
            try
            {
                var logArchiveDirectory = GetLogArchiveDirectory();
                foreach (var file in Directory.GetFiles(logArchiveDirectory))
                {
                    var fileInfo = new FileInfo(file);
                    // An archive goes once its creation time is over two hours old; e.g. one
                    // created 30 minutes before a run survives the next run at age 1.5 h and is
                    // removed by the one after at age 2.5 h.
                    if (fileInfo.CreationTime < DateTime.Now.AddHours(-2))
                    {
                        _logger.LogDebug("Delete log archive '{filePath}' ...", file);
                        File.Delete(file);
                    }
                }
            } catch (Exception e)
            {
                _logger.LogError(e, "Error in cleanup of log-archive directory");
            }
        }

        private static string GetLogArchiveDirectory()
        {
            return Path.Combine(EnvironmentHelper.DataPath, "log-archives");
        }

        /// <summary>
        /// The action id alone names the archive, so GetLogfiles and GetDownloadedLogArchivePath
        /// find the same file; e.g. id abc gives device-logfiles-abc.zip.
        /// </summary>
        private static string GetLogArchivePath(string actionId)
        {
            return Path.Combine(GetLogArchiveDirectory(), $"device-logfiles-{actionId}.zip");
        }

        public async Task<List<ProcessorResult>> GetLogfiles(CancellationToken totalCancellationToken,
                                                             string            actionId,
                                                             List<Device>      devices)
        {
            _logger.LogTrace("GetLogfiles ...");

            // One context per call, so the download and zip-write limits apply per action, not
            // across actions.
            var context  = new DownloadContext(actionId);
            var zipFile  = GetLogArchivePath(actionId);
            var tasks    = new List<Task<GetLogfileResponse>>();

            // A non-empty list means a device is already being downloaded or the check failed;
            // nothing was claimed then, so returning here before the try skips the release below.
            var rs = await TryStartSingleDownload(devices);
            if (rs.Count > 0)
                return rs;

            try
            {
                await using var archiveStream = File.OpenWrite(zipFile);
                // Declared after its stream, the archive is disposed first and finishes the zip
                // while the stream is still open; leaveOpen true keeps the archive from closing
                // the stream itself.
                using var       archive       = new ZipArchive(archiveStream, ZipArchiveMode.Create, true);

                // All device downloads start at once; GetLogfile limits the real parallelism
                // through the context semaphores.
                foreach (var device in devices)
                    tasks.Add(GetLogfile(totalCancellationToken, device, archive, context));

                await Task.WhenAll(tasks);
            }
            finally
            {
                // Frees the claimed serials even when a download throws, so later requests for
                // these devices are not refused.
                await RemoveSingleDownload(devices);
            }

            _logger.LogTrace("GetLogfiles DONE");
            // Results come back in the same order as the devices list.
            return tasks.Select(x => x.Result.Result).ToList();
        }

        private async Task RemoveSingleDownload(List<Device> devices)
        {
            // Same one-second bounded gate as TryStartSingleDownload, around the removal of the
            // claimed serials.
            using var shortCts = new CancellationTokenSource(1000);
            await _autoResetEvent!.WaitOneAsync(shortCts.Token);
            
            try
            {
                foreach (var device in devices)
                    _currentDownloads.TryRemove(device.SerialNumber, out _);
            } finally
            {
                _autoResetEvent!.Set();
            }
        }

        /// <summary>
        /// Returns an empty list when every device was free and is now claimed; otherwise returns
        /// one failure per busy device and claims none. E.g. devices 1 and 2 with 2 busy: one
        /// SameTaskAlreadyStarted failure for 2, and 1 stays unclaimed.
        /// </summary>
        private async Task<List<ProcessorResult>> TryStartSingleDownload(List<Device> devices)
        {
            List<ProcessorResult> rs = [];
            using var cts = new CancellationTokenSource(1000);
            await _autoResetEvent!.WaitOneAsync(cts.Token);
            
            try
            {
                foreach (var device in devices)
                    if (_currentDownloads.ContainsKey(device.SerialNumber))
                        rs.Add(ProcessorResult.Failed(device.SerialNumber, "Logfile download in progress", ApiResponseCode.SameTaskAlreadyStarted));

                if (rs.Count > 0)
                    return rs;
                
                foreach (var device in devices)
                    _currentDownloads.TryAdd(device.SerialNumber, null!);
            } catch (Exception e)
            {
                _logger.LogError(e, "Unexpected within exclusive check for already running GetLogfile tasks");
                // A generic failure makes the list non-empty, so GetLogfiles stops as it would for
                // a busy device.
                rs.Add(ProcessorResult.Failed());
            }
            finally
            {
                _autoResetEvent!.Set();
            }

            return rs;
        }

        /// <summary>
        /// Produces one device's result and always leaves an archive entry: the log itself on
        /// success, or an empty marker entry otherwise.
        /// </summary>
        private async Task<GetLogfileResponse> GetLogfile(CancellationToken cancellationToken, Device device, ZipArchive archive, DownloadContext downloadContext)
        {
            var hasResult = false;
            // Temporary download file named by serial inside the archive directory, e.g.
            // 12345.log; a leftover from an earlier attempt is deleted first.
            var rs = new GetLogfileResponse
                     {
                         FileName = Path.Combine(GetLogArchiveDirectory(), $"{device.SerialNumber}.log")
                     };

            if (File.Exists(rs.FileName))
                File.Delete(rs.FileName);
            
            try
            {
                var generateLogfileResult = await SetGenerateLogfile(device, cancellationToken);
                if (generateLogfileResult != CommResults.Ok)
                {
                    _logger.LogWarning("/S={serial} Generating logfile failed", device.SerialNumber);
                    return new GetLogfileResponse {Result = ProcessorResult.Failed(device.DeviceId, "Generating logfile failed")};
                }

                var start       = DateTime.UtcNow;
                // Seeded with a status that is neither Running nor Ready, so the loop below polls
                // at least once when the timeout is above zero.
                var fileCreated = CBGenerateLogfileStatus.ReadyToRetrieve;
                var isRetry     = false;

                // Polls every 500 ms after the first try until the device reports Running or Ready
                // or half of GetLogfileTimeoutSec has passed, e.g. 60 gives 30 seconds; on timeout
                // it still goes on to the download.
                while (fileCreated != CBGenerateLogfileStatus.Running &&
                       fileCreated != CBGenerateLogfileStatus.Ready  &&
                       DateTime.UtcNow - start < TimeSpan.FromSeconds(_options.CurrentValue.GetLogfileTimeoutSec/2))
                {
                    if (isRetry)
                        await Task.Delay(500);

                    var generateLogfileStatus = await GenerateLogfileStatus(device, cancellationToken);
                    if (generateLogfileStatus.CommResult != CommResults.Ok)
                    {
                        _logger.LogWarning($"/S={{serial}} Failed to get generate logfile state (" +
                                           $"{generateLogfileStatus})",
                                           device.SerialNumber);
                        return new GetLogfileResponse {Result = ProcessorResult.Failed(device.DeviceId, "Getting logfile-generation state failed")};
                    }

                    fileCreated = generateLogfileStatus.Value;
                    isRetry     = true;
                }

                var fileResult = CommResults.GenericError;
                // The per-action download semaphore caps parallel transfers at 20; the temp file
                // is opened before that wait.
                await using (var writeStream = File.OpenWrite(rs.FileName))
                {
                    try
                    {
                        await downloadContext.ConcurrentDownloadSemaphore.WaitAsync(cancellationToken);
                        _logger.LogTrace("/S={serial} Downloading logfile ...", device.SerialNumber);

                        fileResult = await GetLogfile(device, writeStream, cancellationToken);
                        _logger.LogTrace("/S={serial} Downloading logfile FINISHED", device.SerialNumber);
                    } finally
                    {
                        downloadContext.ConcurrentDownloadSemaphore.Release();
                    }
                }

                if (fileResult == CommResults.Ok)
                {
                    // Reopened for reading because the write stream above is closed by now.
                    await using (var stream = File.OpenRead($"{rs.FileName}"))
                    {
                        hasResult = await WriteArchiveContent(archive, downloadContext.ZipSemaphore, stream, Path.GetFileName(rs.FileName), cancellationToken);

                        _logger.LogDebug("/S={serial} Downloading file succeeded, downloaded {bytes} bytes", device.SerialNumber, stream.Length);
                        rs.Result = ProcessorResult.Succeded(device.DeviceId);
                    }

                    // Deleted only on success; a failed download's temp file stays until the next
                    // attempt for that serial removes it.
                    File.Delete(rs.FileName);
                } else
                {
                    _logger.LogWarning("/S={serial} Downloading file was not possible and finished with '{commResult}'", device.SerialNumber, fileResult);
                    rs.Result = ProcessorResult.Failed(device.DeviceId);
                }
            } catch (Exception e)
            {
                _logger.LogError(e, "/S={serial} Unexpected error when getting logfile", device.SerialNumber);
            } finally
            {
                // Any path without a written log, including early returns and exceptions, adds an
                // empty entry marking the failed device, e.g. .../12345.log becomes _12345.error.
                if (!hasResult)
                    await WriteArchiveContent(archive, downloadContext.ZipSemaphore, new MemoryStream(), $"_{Path.GetFileName(rs.FileName.Replace("log","error"))}", cancellationToken);
            }
            
            return rs;
        }

        /// <summary>
        /// CB devices use the CB commands and every other device the VZ2 ones; the two helpers
        /// below choose the same way.
        /// </summary>
        private async Task<CommResults> GetLogfile(Device device, Stream stream, CancellationToken cancellationToken)
        {
            if (device.IsCB)
                return await _commands.GetCBLogfile(cancellationToken, device, stream);

            return await _commands.GetVZ2Logfile(cancellationToken, device, stream);
        }

        private async Task<CommandResult<CBGenerateLogfileStatus>> GenerateLogfileStatus(Device device, CancellationToken cancellationToken)
        {
            if (device.IsCB)
                return await _commands.GetCBGenerateLogfileStatus(cancellationToken, device);

            return await _commands.GetVZ2GenerateLogfileStatus(cancellationToken, device);
        }

        private async Task<CommResults> SetGenerateLogfile(Device device, CancellationToken cancellationToken)
        {
            if (device.IsCB)
                return await _commands.SetCBGenerateLogfile(cancellationToken, device, CBGenerateLogfileAction.Start);

            return await _commands.SetVZ2GenerateLogfile(cancellationToken, device, CBGenerateLogfileAction.Start);
        }

        /// <summary>
        /// The per-action ZipSemaphore serializes writers because ZipArchive is not thread-safe.
        /// Returns false instead of throwing, so GetLogfile can fall back to the error marker.
        /// </summary>
        private async Task<bool> WriteArchiveContent(ZipArchive archive, SemaphoreSlim zipSemaphore, Stream stream, string fileName, CancellationToken cancellationToken)
        {
            try
            {
                await zipSemaphore.WaitAsync(cancellationToken);
                _logger.LogTrace("Writing '{fileName}' to archive ...", fileName);

                // Each entry is opened, written fully and closed before the semaphore is released,
                // since Create mode allows only one open entry at a time.
                var entry = archive.CreateEntry(fileName, CompressionLevel.Optimal);
                await using (var zipStream = entry.Open())
                    await stream.CopyToAsync(zipStream);

                _logger.LogTrace("Writing '{fileName}' to archive OK", fileName);
                return true;
            } catch (Exception e)
            {
                _logger.LogError(e, "/S={serial} Failed to add logfile to zip archive", fileName);
                return false;
            } finally
            {
                zipSemaphore.Release();
            }
        }


        public string GetDownloadedLogArchivePath(string actionId)
        {
            var path = GetLogArchivePath(actionId);
            // Throws FileNotFoundException when the archive is missing, e.g. after cleanup removed
            // it two hours after creation, or when no GetLogfiles call ran for this id.
            if (!File.Exists(path))
            {
                _logger.LogWarning("Log archive '{path}' does not exist (anymore)", actionId);
                throw new FileNotFoundException($"Log archive '{path}' does not exist (anymore)");
            }

            return path;
        }
    }

    /// <summary>
    /// Per-action limits: one writer into the zip at a time and at most 20 concurrent device
    /// downloads.
    /// </summary>
    public class DownloadContext
    {
        public SemaphoreSlim ZipSemaphore { get; set; } = new(1);
        public SemaphoreSlim ConcurrentDownloadSemaphore { get; set; } = new(20);

        public DownloadContext(string actionId)
        {
            ActionId = actionId;
        }

        public string ActionId { get; private set; }
    }

    /// <summary>
    /// FileName is the temporary log path; Result is what GetLogfiles returns for the device.
    /// </summary>
    public class GetLogfileResponse
    {
        public string            FileName { get; set; } = default!;
        public ProcessorResult   Result   { get; set; } = default!;
    }
}
