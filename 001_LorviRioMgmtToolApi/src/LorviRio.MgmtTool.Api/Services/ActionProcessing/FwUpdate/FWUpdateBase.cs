/*
 * Runs one firmware update for a device from start to finish. It resolves the firmware file,
 * checks preconditions, transfers the image, waits for the device to start and finish programming,
 * then requests the shutdown state transition and watches in the background for the device to come
 * back online. Subclasses supply the device protocol through the abstract members. This base
 * chooses between a device-side download and a block-by-block push through CanDeviceDownload. A
 * static semaphore shared by every instance limits how many transfers run at once. Each stage runs
 * under its own configured timeout, linked to the caller's overall token, and progress is reported
 * as state transitions on the parent device when one is given.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Exceptions;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate
{
    public abstract class FWUpdateBase
    {
        private readonly IHostManager _hostManager;
        private readonly IDeviceService _deviceService;
        protected readonly IPushService _pushService;
        /// <summary>
        /// Six times the configured communication timeout, used for data blocks and extended
        /// polling; for example, a CommunicationTimeout of 5000 gives 30000. Both values are passed
        /// to CancellationTokenSource as milliseconds.
        /// </summary>
        private readonly int _increasedCommunicationTimeout;
        private readonly int _communicationTimeout;
        protected readonly ILogger _logger;
        protected readonly Commands _cmds;
        protected readonly IFWFileService _fwFileService;
        protected readonly IRallaRenCommunicator _rallaRenCommunicator;
        protected readonly IOptions<FirmwareManagementConfig> _fwMgmtOptions;
        protected readonly IDeviceStateService _deviceStateService;
        /// <summary>
        /// Delay between two polls of the device while waiting for programming or download to
        /// finish.
        /// </summary>
        protected const int POLLING_WAIT_MS = 500;
        /// <summary>
        /// Static, so one semaphore limits parallel transfers across all instances and all
        /// subclasses. It is created by the first constructor that runs, and later constructors
        /// keep that first ParallelFwUpdateAmount.
        /// </summary>
        protected static SemaphoreSlim _fwUpdateSemaphore;

        /// <summary>
        /// Protocol hooks supplied by each device family. The Set* methods drive the push path, the
        /// Download* methods start a device-side download from a URL, and the polling methods
        /// report busy state and progress.
        /// </summary>
        protected abstract Task<CommResults> SetFWUpdateStart(CancellationToken cancellationToken, Device dev, UInt32 filesize);
        protected abstract Task<CommResults> SetFWUpdateData(CancellationToken cancellationToken, Device dev, byte[] data, int timeout);
        protected abstract Task<CommResults> SetFWUpdateDataStop(CancellationToken cancellationToken, Device dev);
        protected abstract Task<CommResults> DownloadRaucb(Device device, CancellationToken cancellationToken, string url);
        protected abstract Task<CommResults> DownloadWgz(Device device, CancellationToken cancellationToken, string url, string fwVersion);
        protected abstract Task PollForUpdating(CancellationToken cancellationToken, Device dev);
        protected abstract Task<FailableProgressResult> TryIsUpdating(CancellationToken cancellationToken, Device dev);
        protected abstract Task<ProgressResult> IsDownloading(CancellationToken cancellationToken, Device dev);
        /// <summary>
        /// Chooses the transfer path in TransferFile and enables the certificate check in
        /// CheckPrecondition.
        /// </summary>
        protected virtual bool CanDeviceDownload { get; set; }
        /// <summary>
        /// When true, or when the file is a raucb image, DownloadFirmware waits for pushed states
        /// and skips polling IsDownloading afterwards.
        /// </summary>
        protected virtual bool CanDevicePushStates { get; set; }
        /// <summary>
        /// Set from the resolved file at the start of ExecuteFWUpdate, so it describes the file of
        /// the update that is running.
        /// </summary>
        protected virtual bool IsRaucb { get; set; } = false;
        /// <summary>
        /// Called once per update after the file is resolved and before the precondition check,
        /// with the device that receives state updates.
        /// </summary>
        protected virtual void Init(Device dev, FWFile file) { }

        /// <summary>
        /// Runs after a successful transfer and before the wait for the device to report it is
        /// updating; the default does nothing.
        /// </summary>
        protected virtual Task PrepareProgramming(Device targetDevice, FWFile file) => Task.CompletedTask;

        /// <summary>
        /// Busy flag and percentage as read back from the device by the polling hooks.
        /// </summary>
        protected class ProgressResult
        {
            public bool IsBusy { get; set; }
            public int Progress { get; set; }
        }

        /// <summary>
        /// Adds whether the poll got a usable answer. PollForUpdatingDone treats an invalid answer
        /// late in programming as completion.
        /// </summary>
        protected class FailableProgressResult : ProgressResult
        {
            public bool IsValid { get; set; }
            public CommResults CommResult { get; set; }
        }

        protected FWUpdateBase(ILogger logger, IFWFileService fWFileService, IRallaRenCommunicator rallaRenCommunicator, IOptions<DeviceManagementConfig> options, IOptions<FirmwareManagementConfig> fwMgmtOptions, IDeviceStateService deviceStateService, Commands commands, IHostManager hostManager
            , IDeviceService deviceService, IPushService pushService)
        {
            _logger = logger;
            _fwFileService = fWFileService;
            _rallaRenCommunicator = rallaRenCommunicator;
            _fwMgmtOptions = fwMgmtOptions;
            _deviceStateService = deviceStateService;
            // Converts the communication timeout once here so NewCommunicationCTS only picks
            // between two stored values.
            _increasedCommunicationTimeout = options.Value.CommunicationTimeout * 6;
            _communicationTimeout = options.Value.CommunicationTimeout;
            _cmds = commands;
            _hostManager = hostManager;
            _deviceService = deviceService;
            _pushService = pushService;
            if (_fwUpdateSemaphore == null)
            {
                _logger.LogInformation("Initialize FWUpdateWorker with {setting}={value}, Timeouts (Download/WaitForUpdating/Programming/WaitForRestart): {Download}/{WaitForUpdating}/{Programming}/{WaitForRestart}",
                    nameof(options.Value.ParallelFwUpdateAmount), options.Value.ParallelFwUpdateAmount,
                    _fwMgmtOptions.Value.DownloadingFWTimeoutInSec, _fwMgmtOptions.Value.WaitForUpdatingTimeoutInSec,
                    _fwMgmtOptions.Value.ProgrammingFWTimeoutInSec, _fwMgmtOptions.Value.WaitForRestartTimeoutInSec);
                // The initial count is the number of transfers allowed to hold a slot at the same
                // time.
                _fwUpdateSemaphore = new(options.Value.ParallelFwUpdateAmount);
            }
        }

        public async Task<ProcessorResult> ExecuteFWUpdate(CancellationToken overalCancellationToken, FirmwareActionPayloadDto payload, Device targetDevice, Device parentDevice = null)
        {
            // State transitions go to the parent when the target is reached through one, so the
            // parent shows the update progress.
            Device stateUpdateDevice = parentDevice ?? targetDevice;
            var isConnectedVZ = payload.ConnectedDevice != null;

            var finishedSuccessfull = false;
            var functionName = $"/S={targetDevice.SerialNumber} {nameof(ExecuteFWUpdate)} ({payload.FirmwareVersion.Version})";
            _logger.LogDebug(functionName + ": Starting FW update...");
            // Step counter used only for log lines. It is incremented in the DONE log of each
            // stage, so a stage's start and end lines share a number.
            var step = 0;
            try
            {
                // Fails fast with FWNotFound before any state transition other than Cancel, when
                // neither the FW type nor the model offers the requested version.
                if (!TryGetFWFileFromVersion(targetDevice, payload.FirmwareVersion, out FWFile file))
                {
                    _logger.LogError(functionName + $": Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType})");
                    return CancelFwUpdate(targetDevice, ApiResponseCode.FWNotFound, "Failed to find FW-file, matching VersionNumber " + payload.FirmwareVersion.Version);
                }
                IsRaucb = file.IsRaucb;
                // Runs before CheckPrecondition so a subclass can set CanDeviceDownload from the
                // file, and the certificate check then sees that value.
                Init(stateUpdateDevice, file);
                _logger.LogDebug(functionName + $": STEP {step++}: Resolved FW-File '{file.FileName}' from VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType}");

                // A non-null result has already requested the Cancel transition and is returned as
                // is.
                var preconditionResp = CheckPrecondition(targetDevice);
                if (preconditionResp != null)
                {
                    return preconditionResp;
                }

                var pollingWatcher = Stopwatch.StartNew();
                int travelTimeoutInSec = _fwMgmtOptions.Value.DownloadingFWTimeoutInSec;
#pragma warning disable CA2254
                _logger.LogDebug(functionName + "STEP {step} Transfer ... (timeout={timeout}sec)", step, travelTimeoutInSec);
#pragma warning restore CA2254
                // Includes waiting for a free semaphore slot, which is not bounded by the stage
                // timeout. The millisecond timeout only starts once a slot is held.
                finishedSuccessfull = await TransferFile(targetDevice, stateUpdateDevice, file, overalCancellationToken, travelTimeoutInSec * 1000);
#pragma warning disable CA2254
                _logger.LogInformation(functionName + "STEP {step} Transfer DONE ({time}/{timeout}sec)", step++, pollingWatcher.Elapsed.TotalSeconds, travelTimeoutInSec);
#pragma warning restore CA2254
                if (!finishedSuccessfull)
                {
                    _logger.LogWarning(functionName + " Transfer update failed");
                    return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.DownloadFailed, "Transfer update failed");
                }

                // prepare flash procedure on device
                await PrepareProgramming(targetDevice, file);

                travelTimeoutInSec = _fwMgmtOptions.Value.WaitForUpdatingTimeoutInSec;
                // Each stage gets its own timeout source, linked with the overall token.
                // Cancellation from either one surfaces as OperationCanceledException, or as
                // FWUpdateCancelledException through the token extension, and is caught below.
                using (var updatingCTS = new CancellationTokenSource(travelTimeoutInSec * 1000))
                {
                    var pollingWatcher2 = Stopwatch.StartNew();
                    using var linkedCT = CancellationTokenSource.CreateLinkedTokenSource(updatingCTS.Token, overalCancellationToken);
#pragma warning disable CA2254
                    _logger.LogDebug(functionName + " STEP {step} PollForUpdating ... (timeout={timeout}sec)", step, travelTimeoutInSec);
#pragma warning restore CA2254
                    await PollForUpdating(linkedCT.Token, targetDevice);
#pragma warning disable CA2254
                    _logger.LogInformation(functionName + " STEP {step} PollForUpdating DONE ({time}/{timeout}sec)", step++, pollingWatcher2.Elapsed.TotalSeconds, travelTimeoutInSec);
#pragma warning restore CA2254
                }

                // Moves the state to programming before polling, even when the poll later fails or
                // times out.
                _deviceStateService.RequestStateTransition(Trigger.FirmwareProgramming, stateUpdateDevice);
                travelTimeoutInSec = _fwMgmtOptions.Value.ProgrammingFWTimeoutInSec;
                using (var updatingCTS2 = new CancellationTokenSource(travelTimeoutInSec * 1000))
                {
                    var pollingWatcher2 = Stopwatch.StartNew();
                    using var linkedCT = CancellationTokenSource.CreateLinkedTokenSource(updatingCTS2.Token, overalCancellationToken);
#pragma warning disable CA2254
                    _logger.LogDebug(functionName + " STEP {step} PollForUpdatingDone ... (timeout={timeout}sec)", step, travelTimeoutInSec);
#pragma warning restore CA2254
                    finishedSuccessfull = await PollForUpdatingDone(targetDevice, stateUpdateDevice, linkedCT.Token);
#pragma warning disable CA2254
                    _logger.LogInformation(functionName + " STEP {step} PollForUpdatingDone DONE ({time}/{timeout}sec)", step++, pollingWatcher2.Elapsed.TotalSeconds, travelTimeoutInSec);
#pragma warning restore CA2254
                }

                if (!finishedSuccessfull)
                {
                    _logger.LogWarning(functionName + " Update failed");
                    return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.UpdateFailed, "Update failed");
                }

                travelTimeoutInSec = _fwMgmtOptions.Value.WaitForRestartTimeoutInSec;
                using (var updatingCTS3 = new CancellationTokenSource(travelTimeoutInSec * 1000))
                {
                    var pollingWatcher3 = Stopwatch.StartNew();
                    using var linkedCT = CancellationTokenSource.CreateLinkedTokenSource(updatingCTS3.Token, overalCancellationToken);
#pragma warning disable CA2254
                    _logger.LogDebug(functionName + " STEP {step} RequestShutdownStateTransition ... (timeout={timeout}sec)", step, travelTimeoutInSec);
#pragma warning restore CA2254
                    // Waits, under the restart timeout, for the shutdown transition. A connected
                    // device behind a parent is flagged so the state service can handle that case.
                    finishedSuccessfull = await _deviceStateService.RequestShutdownStateTransition(stateUpdateDevice, linkedCT.Token, isConnectedVZ);
#pragma warning disable CA2254
                    _logger.LogInformation(functionName + " STEP {step} RequestShutdownStateTransition DONE ({time}/{timeout}sec)", step++, pollingWatcher3.Elapsed.TotalSeconds, travelTimeoutInSec);
#pragma warning restore CA2254
                }

                if (finishedSuccessfull)
                {
                    // Communicators are dropped only after a successful shutdown transition. The
                    // target's own communicator is dropped too when it is reached through a
                    // parent.
                    _rallaRenCommunicator.RemoveCommunicator(stateUpdateDevice);

                    if (isConnectedVZ)
                    {
                        _rallaRenCommunicator.RemoveCommunicator(targetDevice);
                    }
                }

                // Runs without being awaited, so the result below is returned before the device is
                // back online. A missed restart later shows up as a Cancel transition from the
                // watcher.
                _ = WatchForOnlineAsync(targetDevice, functionName, _fwMgmtOptions.Value.WaitForRestartedTimeoutInSec, step);

                return GetResponse(finishedSuccessfull, targetDevice);
            }
            catch (FWUpdateCancelledException e)
            {
                _logger.LogWarning(e, functionName + ": Finish FW-Update with fw-timeout: " + e.Message);
                return CancelFwUpdate(stateUpdateDevice, e.ResponseCode, e.Message);
            }
            catch (OperationCanceledException e)
            {
                _logger.LogWarning(e, functionName + ": Finish FW-Update with timeout: " + e.Message);
                return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.TimeoutError, e.Message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, functionName + ": Unexpected error");
                return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.UnexpectedError, e.Message);
            }
            finally
            {
                _logger.LogInformation(functionName + ": FW update LEAVE ...");
            }
        }

        /// <summary>
        /// Polls the device store once per second until the target reports Online or timeoutInSec
        /// passes. The first check happens one second after start. On timeout it requests Cancel
        /// with UserAction.Aborted on the target itself, not on the parent.
        /// </summary>
        private Task WatchForOnlineAsync(Device targetDevice, string functionName, int timeoutInSec, int step)
        {
            return Task.Run(async () =>
            {
                DateTime startedAt = DateTime.UtcNow;
#pragma warning disable CA2254
                _logger.LogDebug(functionName + " STEP {step} WatchForOnlineAsync ... (timeout={timeout}sec)", step, timeoutInSec);
#pragma warning restore CA2254

                while (DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(timeoutInSec))
                {
                    await Task.Delay(1000);
                    var updDevice = _deviceService.Get(targetDevice.SerialNumber, DeviceReadOptions.AllProperties);
                    if (updDevice.CurrentStates.ConnectionState == Dal.Enums.ConnectionState.Online)
                    {
#pragma warning disable CA2254
                        _logger.LogInformation(functionName + " STEP {step} WatchForOnlineAsync DONE  ({time}/{timeout}sec)", step++, (DateTime.UtcNow - startedAt).TotalSeconds, timeoutInSec);
#pragma warning restore CA2254
                        return;
                    }
                }
#pragma warning disable CA2254
                _logger.LogWarning(functionName + " STEP {step} WatchForOnlineAsync FAILED  ({time}/{timeout}sec)", step++, (DateTime.UtcNow - startedAt).TotalSeconds, timeoutInSec);
#pragma warning restore CA2254
                // The step value logged here is a local copy, so these increments do not affect
                // the caller's counter.
                _deviceStateService.RequestStateTransition(Trigger.Cancel, targetDevice, Dal.Enums.UserAction.Aborted);
            });
        }

        /// <summary>
        /// Holds one slot of the shared semaphore for the whole transfer. Three things can stop the
        /// transfer early: the download timeout, the overall token, and either of two watchers. One
        /// watcher cancels when the target goes offline; the other cancels when no progress arrives
        /// in time. The finally block unsubscribes and releases the slot on every exit path.
        /// </summary>
        private async Task<bool> TransferFile(Device targetDevice, Device stateUpdateDevice, FWFile file, CancellationToken overalCancellationToken, int downloadingTimeoutMS)
        {
            // Keyed by the state-update device serial, so the subscribe call and both unsubscribe
            // calls refer to the same registration.
            var subscriptionKey = "FW-Downloading-" + stateUpdateDevice.SerialNumber;
            try
            {
                // Only a state hint: when no slot is free, the device is shown as waiting before
                // the call blocks. Another caller can still take the last slot between this check
                // and WaitAsync.
                if (_fwUpdateSemaphore.CurrentCount <= 0)
                {
                    _logger.LogDebug("/S={serial} Wait for Download ...", targetDevice.Key);
                    _deviceStateService.RequestStateTransition(Trigger.WaitingForFirmwareDownload, stateUpdateDevice, UserAction.Wait);
                }
                await _fwUpdateSemaphore.WaitAsync();

                // Timeout for the whole transfer stage, in milliseconds, linked with the caller's
                // token so either one stops the transfer.
                using var devDisconnectedCT = new CancellationTokenSource(downloadingTimeoutMS);
                using var linkedCT = CancellationTokenSource.CreateLinkedTokenSource(devDisconnectedCT.Token, overalCancellationToken);
                // Watches device changes for the target serial, not the parent. The first Offline
                // report removes the subscription and cancels the linked token, which aborts the
                // push loop or the download wait.
                _deviceService.SubscribeDeviceChanges(subscriptionKey, args =>
                {
                    var newDevice = args.FirstOrDefault(x => x.Device.SerialNumber == targetDevice.SerialNumber);
                    if (newDevice != null && newDevice.Device.CurrentStates.ConnectionState == Dal.Enums.ConnectionState.Offline)
                    {
                        _deviceService.UnsubscribeDeviceChanges(subscriptionKey);
                        _logger.LogInformation("/S={serial} Cancel Downloading CTS because of offline state", targetDevice.SerialNumber);
                        linkedCT.Cancel();
                    }
                });

                var lastProgressAt = DateTime.UtcNow;

                // Every push block, pushed state or poll calls this to refresh the last-progress
                // timestamp read by the watchdog below.
                Action observer = () => lastProgressAt = DateTime.UtcNow;
                // Progress watchdog. It rechecks every DownloadingFWProgressTimeoutInSec seconds,
                // so a stall is caught between one and two intervals after the last progress. With
                // 30 s and progress at t=10, the check at t=30 sees 20 s and sleeps again, and the
                // check at t=60 sees 50 s and cancels. A cancelled linked token ends the delay
                // with an exception, which also stops this loop.
                _ = Task.Run(async () =>
                {
                    int maxTries = _fwMgmtOptions.Value.DownloadingFWProgressTimeoutInSec;
                    while (DateTime.UtcNow - lastProgressAt < TimeSpan.FromSeconds(maxTries))
                    {
                        await Task.Delay(_fwMgmtOptions.Value.DownloadingFWProgressTimeoutInSec * 1_000, linkedCT.Token);
                    }
                    _logger.LogInformation("/S={serial} Cancel Downloading CTS because of non progress within {Timeout} sec", targetDevice.SerialNumber, maxTries);
                    linkedCT.Cancel();
                    throw new FWUpdateCancelledException(targetDevice.SerialNumber, ApiResponseCode.FwDownloadTimeout);
                });

                if (CanDeviceDownload)
                {
                    _logger.LogDebug("/S={serial} Transfer FW as <DOWNLOAD> ...", targetDevice.SerialNumber);

                    var res = await DownloadFirmware(targetDevice, file, stateUpdateDevice, linkedCT.Token, observer);
                    // Cancelling after the transfer returns stops the watchdog loop and makes the
                    // offline watcher's cancel irrelevant.
                    linkedCT.Cancel();
                    return res;
                }
                else
                {
                    _logger.LogDebug("/S={serial} Transfer FW as <PUSH> ...", targetDevice.SerialNumber);

                    var res = await PushFirmware(targetDevice, file, stateUpdateDevice, linkedCT.Token, observer);
                    linkedCT.Cancel();
                    return res;
                }
            }
            finally
            {
                _deviceService.UnsubscribeDeviceChanges(subscriptionKey);
                // Release returns the count before this release; the log shows it next to the
                // count after.
                var currCount = _fwUpdateSemaphore.Release();
                _logger.LogDebug($"Download firmware released parallel slot ({currCount}/{_fwUpdateSemaphore.CurrentCount})");
            }
        }

        /// <summary>
        /// Sends the file in blocks of up to 65535 bytes between a start command, which carries the
        /// total size, and a stop command. Any command that does not return Ok ends the push with
        /// false. Progress is reported as the floor of the percentage sent, and only when it rises.
        /// </summary>
        private async Task<bool> PushFirmware(Device dev, FWFile file, Device stateUpdateDevice, CancellationToken overalCancellationToken, Action progressReceived)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var functionName = $"/S={dev.SerialNumber} {nameof(PushFirmware)} ({dev.Address}, {file.Version})";
            var progress = 0;
            CommResults res;
            int percentLogged;
            // A target reached through a parent uses the VZ variant of the uploading trigger,
            // applied to the parent device.
            Trigger uploadingTrigger = IsConnectedVZ(dev, stateUpdateDevice) ? Trigger.FirmwareUploadingVZ : Trigger.FirmwareUploading;
            _deviceStateService.RequestStateTransition(uploadingTrigger, stateUpdateDevice);

            _logger.LogInformation(functionName + " Start ...");

            using var fwFileStream = System.IO.File.Open(Path.Combine(file.Path, file.FileName), FileMode.Open, FileAccess.Read, FileShare.Read);

            // The size is cast to int and sent as UInt32 in the start command, which bounds the
            // file size this path handles.
            var fwFileLength = (int)fwFileStream.Length;

            using (var shortCTS = NewCommunicationCTS(false))
            {
                res = await SetFWUpdateStart(shortCTS.Token, dev, (UInt32)fwFileLength);
            }
            if (res != CommResults.Ok)
            {
                _logger.LogError($"{functionName}: Failed to send 'Start FW Update' command ({res})");
                return false;
            }

            var actFilePosition = 0;
            var dataBlock = new byte[65535];
            var readBytes = 0;
            // Percentage per byte; for example, a 200000-byte file gives 0.0005, so after the
            // first full block 65535 * 0.0005 = 32.77 is floored to 32.
            var divisor = 100.0 / (fwFileLength);
            _logger.LogDebug($"{functionName}: Starting FW file upload ({fwFileLength} bytes)...");
            // Debug progress is logged once per block at most, after which the threshold moves up
            // by 10, so large jumps log at fewer than every ten percent.
            percentLogged = 10;
            while (actFilePosition != fwFileLength)
            {
                // Checked before each block so a timeout, offline event or stall stops the push
                // between blocks with FwPushTimeout.
                overalCancellationToken.ThrowFwUpdateTimeoutIfCancellationRequested(dev.SerialNumber, ApiResponseCode.FwPushTimeout);
                readBytes = await fwFileStream.ReadAsync(dataBlock, 0, dataBlock.Length);

                if (readBytes < dataBlock.Length)
                {
                    // Shrinks the buffer for a short final block, so the device receives only the
                    // bytes actually read. In the 200000-byte example, the fourth read returns
                    // 3395 bytes.
                    Array.Resize(ref dataBlock, readBytes);
                }

                using (var shortCTS = NewCommunicationCTS(true))
                using (var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(overalCancellationToken, shortCTS.Token))
                {
                    // Each block is bounded by the extended communication timeout and by the
                    // overall token; the extended value is also passed to the hook itself.
                    res = await SetFWUpdateData(linkedCTS.Token, dev, dataBlock, _increasedCommunicationTimeout);
                }

                // Counts as progress for the watchdog even when the block failed, because it runs
                // before the result check.
                progressReceived();

                if (res != CommResults.Ok)
                {
                    _logger.LogError($"{functionName}: Failed to send 'FW Update Data' command ({res})");
                    return false;
                }

                actFilePosition += readBytes;
                // Continuing the example, 131070 bytes give 65, 196605 give 98, and 200000 give
                // 100.
                var newProgress = (int)Math.Floor(actFilePosition * divisor);

                if (newProgress > progress)
                {
                    progress = newProgress;
                    _deviceStateService.RequestStateTransition(
                            uploadingTrigger,
                            stateUpdateDevice, null, progress);
                }
                if (progress >= percentLogged)
                {
                    _logger.LogDebug("{functionName}: PushFirmware at {Percent}%", functionName, progress);
                    percentLogged += 10;
                }
            }

            // Reports 100 once the whole file is sent, in case rounding never reached it in the
            // loop.
            _deviceStateService.RequestStateTransition(
                            uploadingTrigger,
                            stateUpdateDevice, null, 100);

            _logger.LogDebug($"{functionName}: Finished FW file upload in {sw.ElapsedMilliseconds / 1000.0}s ({actFilePosition} bytes uploaded)");

            // The stop command uses the normal, shorter timeout and is not linked to the overall
            // token.
            using (var shortCTS = NewCommunicationCTS(false))
            {
                res = await SetFWUpdateDataStop(shortCTS.Token, dev);
            }
            if (res != CommResults.Ok)
            {
                _logger.LogError($"{functionName}: Failed to send 'Stop FW Update' command ({res})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two sources drive progress here. Pushed programming states update the target and can end
        /// the wait, and a poll of TryIsUpdating every POLLING_WAIT_MS updates the state-update
        /// device. The method returns true when progress reaches 100, a push marks completion, or
        /// the device stops answering after more than 95 percent. It returns false when the token
        /// is cancelled.
        /// </summary>
        private async Task<bool> PollForUpdatingDone(Device dev, Device stateUpdateDevice, CancellationToken cancellationToken)
        {
            var progress = 0;
            Trigger programmingTrigger = IsConnectedVZ(dev, stateUpdateDevice) ? Trigger.FirmwareProgrammingVZ : Trigger.FirmwareProgramming;
            FailableProgressResult res = new() { IsBusy = true };
            var isComplete = false;
            using var updating = _pushService.FwProgrammingSubject
                .Where(x => x.Serial == dev.SerialNumber)
                .Subscribe(e =>
                {
                    // A pushed Failed state throws with FwUpdatingTimeout from inside the
                    // subscription handler.
                    if (e.State == FWUpdateState.Failed)
                    {
                        _logger.LogWarning("/S={serial} Pushed updating-state {State} ({Progress}) cancels FW-Update", e.Serial, e.State, e.Progress);
                        throw new FWUpdateCancelledException(dev.SerialNumber, ApiResponseCode.FwUpdatingTimeout);
                    }
                    if (e.State == FWUpdateState.Updating || e.State == FWUpdateState.Finished)
                    {
                        ReportProgress(dev, e.Progress, Trigger.FirmwareProgramming);
                    }
                    // Progress of 99 or more, or a Finished state, ends the poll loop at its next
                    // check, so the last reported value may be 99.
                    if (e.Progress >= 99 || e.State == FWUpdateState.Finished)
                    {
                        isComplete = true;
                    }
                });

            while (progress < 100 && !cancellationToken.IsCancellationRequested && !isComplete)
            {
                cancellationToken.ThrowFwUpdateTimeoutIfCancellationRequested(dev.SerialNumber, ApiResponseCode.FwUpdatingTimeout);

                using (var shortCTS = NewCommunicationCTS(false))
                {
                    res = await TryIsUpdating(shortCTS.Token, dev);
                    if (!res.IsValid)
                    {
                        // Late in programming the device may stop answering, for example while it
                        // restarts. Above 95 percent this counts as success and shows 98.
                        if (progress > 95) // if we are too late we just end the flash procedure
                        {
                            ReportProgress(stateUpdateDevice, 98, programmingTrigger);
                            return true;
                        }
                    }

                    _logger.LogTrace("/S={serial} Waiting for UpdatingDone, IsUpdating {IsUpdating} at {Progress}", dev.SerialNumber, res.IsBusy, res.Progress);

                    // Invalid answers at 95 percent or below are skipped and polled again until
                    // the token ends the loop.
                    if (res.IsValid)
                    {
                        progress = res.Progress;
                        ReportProgress(stateUpdateDevice, progress, programmingTrigger);
                    }

                    await Task.Delay(POLLING_WAIT_MS);
                }
            }

            return !cancellationToken.IsCancellationRequested;
        }

        /// <summary>
        /// Reads the device's current action and requests a transition only when an action exists
        /// and its progress differs, so repeated identical values do not create new transitions.
        /// </summary>
        protected void ReportProgress(Device stateUpdateDevice, int progress, Trigger trigger)
        {
            var parentDev = _deviceService.Get(stateUpdateDevice.SerialNumber, DeviceReadOptions.ReadOnly);
            if (parentDev.CurrentStates.CurrentAction != null && parentDev.CurrentStates.CurrentAction.Progress != progress)
            {
                _deviceStateService.RequestStateTransition(
                    trigger, stateUpdateDevice, null, progress);
            }
        }

        /// <summary>
        /// Asks the device to fetch the image from this host, as a raucb URL by model with the
        /// serial number or as a wgz URL by FW type. Pushed downloading and programming states
        /// signal when the transfer is done. Without pushed states, the method polls IsDownloading
        /// until the device is idle.
        /// </summary>
        protected virtual async Task<bool> DownloadFirmware(Device dev, FWFile file, Device stateUpdateDevice, CancellationToken cancellationToken, Action progressReceived)
        {
            bool isRauc = file.IsRaucb;
            var url = _hostManager.GetHost(dev);
#pragma warning disable CA1305
            url = isRauc
                ? $"{url}/api/fw/download/{dev.Model}/{file.Version}.raucb?serialNumber={dev.SerialNumber}"
                : $"{url}/api/fw/download/{file.FWType}/{file.Version}.wgz";
#pragma warning restore CA1305

            _logger.LogDebug("/S={serial}" + $" Start downloading firmware <{file.Version}> from <{url}> for <{(isRauc ? "rauc" : "wgz")}>", dev.SerialNumber);
            _deviceStateService.RequestStateTransition(Trigger.FirmwareDownloading, stateUpdateDevice);

            _logger.LogInformation("/S={serial} Download firmware <{fw}> ...", dev.SerialNumber, file.Version);

            // Set by either subscription once the download is finished: at 100 percent, at a
            // verify state, or at an updating state for non-raucb files.
            AutoResetEvent statesArePushedWaitHandle = new AutoResetEvent(false);

            IDisposable sDownloading = null;
            IDisposable sUpdating = null;
            try
            {
                int? lastProgress = null;
                sDownloading = _pushService.FwDownloadingSubject
                    .Where(x => x.Serial == dev.SerialNumber)
                    .Subscribe(e =>
                    {
                        // A pushed Failed download state throws with FwDownloadFailed from inside
                        // the handler.
                        if (e.State == CBFWWebUpdateState.UPDFW_WEBSTATE_FAILED)
                        {
                            _logger.LogWarning("/S={serial} Pushed downloading-state {State} ({Progress}) cancels FW-Update", e.Serial, e.State, e.Progress);
                            throw new FWUpdateCancelledException(dev.SerialNumber, ApiResponseCode.FwDownloadFailed);
                        }
                        // Any pushed download state, including unrecognised ones, resets the
                        // progress watchdog.
                        progressReceived();
                        if (e.State == CBFWWebUpdateState.UPDFW_WEBSTATE_PROGRESS_DOWNLOAD) // 6
                        {
                            _logger.LogDebug("/S={serial} Pushed downloading-state {State} ({Progress})", e.Serial, e.State, e.Progress);
                            ReportProgress(dev, e.Progress, Trigger.FirmwareDownloading);
                            lastProgress = e.Progress;
                            if (e.Progress == 100)
                            {
                                statesArePushedWaitHandle.Set();
                            }
                        }
                        else if (e.State == CBFWWebUpdateState.UPDFW_WEBSTATE_PROGRESS_VERIFY) // 7
                        {
                            _logger.LogDebug("/S={serial} Pushed downloading-state {State} ({Progress})", e.Serial, e.State, e.Progress);
                            // The bar is completed to 100 only if download progress was seen
                            // before verification started.
                            if (lastProgress != null)
                            {
                                ReportProgress(dev, 100, Trigger.FirmwareDownloading);
                            }
                            statesArePushedWaitHandle.Set();
                        }
                        else
                        {
                            _logger.LogDebug("/S={serial} Pushed downloading-state {State} ({Progress}) OTHER", e.Serial, e.State, e.Progress);
                        }
                    });

                sUpdating = _pushService.FwProgrammingSubject
                    .Where(x => x.Serial == dev.SerialNumber)
                    .Subscribe(e =>
                    {
                        progressReceived();
                        _logger.LogDebug("/S={serial} Pushed updating-state {State} ({Progress})", e.Serial, e.State, e.Progress);
                        if (e.State == FWUpdateState.Failed)
                        {
                            _logger.LogWarning("/S={serial} Pushed updating-state {State} ({Progress}) cancels FW-Update", e.Serial, e.State, e.Progress);
                            throw new FWUpdateCancelledException(dev.SerialNumber, ApiResponseCode.FwUpdatingTimeout);
                        }
                        if (e.State == FWUpdateState.Verify)
                        {
                            if (lastProgress != null)
                            {
                                ReportProgress(dev, 100, Trigger.FirmwareDownloading);
                            }
                            statesArePushedWaitHandle.Set();
                        }
                        else if (e.State == FWUpdateState.Updating && !IsRaucb)
                        {
                            if (lastProgress != null)
                            {
                                ReportProgress(dev, 100, Trigger.FirmwareDownloading);
                            }
                            statesArePushedWaitHandle.Set();
                        }
                        else
                        {
                            _logger.LogDebug("/S={serial} Pushed updating-state {State} ({Progress}) OTHER", e.Serial, e.State, e.Progress);
                        }
                    });

                CommResults res;
                using (var cts = NewCommunicationCTS(false))
                {
                    // The download command starts before the wait for pushed states, so both run
                    // concurrently. Its result is awaited only after the wait ends.
                    Task<CommResults> resTask;
                    if (isRauc)
                    {
                        resTask = DownloadRaucb(dev, cts.Token, url);
                    }
                    else
                    {
                        resTask = DownloadWgz(dev, cts.Token, url, file.Version);
                    }

                    if (CanDevicePushStates || IsRaucb)
                    {
                        // A false result is logged as TIMEOUT. The command result below still
                        // decides success.
                        var flag = await statesArePushedWaitHandle.WaitOneAsync(cancellationToken); // wait for the pushed states 'VERIFY' and 'UPDATING'
                        var isTimeout = !flag;
                        _logger.LogDebug("/S={serial} Detected Downloading {text} -> PROCEEDED", dev.SerialNumber, isTimeout ? "TIMEOUT" : "DONE");
                    }

                    res = await resTask;
                    if (res != CommResults.Ok)
                    {
                        _logger.LogError("/S={serial}" + $" Start downloading firmware <{file.Version}> from <{url}> for <{(isRauc ? "rauc" : "wgz")} FAILED", dev.SerialNumber);
                        return false;
                    }
                }
            }
            finally
            {
                // Both subscriptions are disposed on every exit, so late pushes do not touch the
                // wait handle or progress.
                sDownloading?.Dispose();
                sUpdating?.Dispose();
            }

            if (CanDevicePushStates || IsRaucb)
            {
                return true;
            }

            // Only wait for programming, if the device does not offer pushed states
            var waitingDone = await WaitForProgramming(dev, stateUpdateDevice, cancellationToken, CanDevicePushStates, progressReceived);
            _logger.Log(waitingDone ? LogLevel.Debug : LogLevel.Error, "/S={serial} Waiting for finished download" + (waitingDone ? "" : " FAILED"), dev.SerialNumber);

            return waitingDone;
        }

        /// <summary>
        /// Polls IsDownloading every POLLING_WAIT_MS and reports download progress on the target
        /// device only when the value rises. Returns true as soon as the device reports not busy,
        /// and false once the token is cancelled.
        /// </summary>
        private async Task<bool> WaitForProgramming(Device dev, Device stateUpdateDevice, CancellationToken cancellationToken, bool statesArePushed, Action progressReceived)
        {
            var wait = OperatingState.Busy;
            var lastProgress = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                using (var shortCTS = NewCommunicationCTS())
                {
                    var res = await IsDownloading(shortCTS.Token, dev);
                    progressReceived();

                    var progress = res.Progress;

                    wait = res.IsBusy ? OperatingState.Busy : OperatingState.Idle;

                    if (wait == OperatingState.Idle)
                    {
                        return true;
                    }

                    if (lastProgress < progress)
                    {
                        lastProgress = progress;

                        _deviceStateService.RequestStateTransition(
                            Trigger.FirmwareDownloading,
                            dev, null, lastProgress);
                    }

                    await Task.Delay(POLLING_WAIT_MS);
                }
            }

            return false;
        }

        /// <summary>
        /// Searches versions for the FW type first, then versions for the model when one is set.
        /// When both lists contain the version, the FW-type entry wins because it comes first.
        /// </summary>
        private bool TryGetFWFileFromVersion(Device dev, FWVersionDto version, out FWFile file)
        {
            var validFWs = _fwFileService.GetVersions(dev.DeviceType.FWType).ToList();
            if (!string.IsNullOrEmpty(dev.Model))
            {
                validFWs.AddRange(_fwFileService.GetVersions(dev.Model));
            }

            file = validFWs.FirstOrDefault(f => f.Version == version.Version);
            return file != null;
        }

        /// <summary>
        /// Success carries no message; failure carries the given message, which is null when none
        /// is passed.
        /// </summary>
        private static ProcessorResult GetResponse(bool rs, Device targetDevice, string errorMessage = null)
        {
            if (rs)
            {
                return ProcessorResult.Succeded(targetDevice.Key);
            }
            return ProcessorResult.Failed(targetDevice.Key, errorMessage);
        }

        /// <summary>
        /// Callers dispose the returned source, and the timer starts when it is created, so each
        /// call bounds a single command.
        /// </summary>
        protected CancellationTokenSource NewCommunicationCTS(bool useExtendedTimeout = false)
        {
            return new CancellationTokenSource(useExtendedTimeout ? _increasedCommunicationTimeout : _communicationTimeout);
        }

        /// <summary>
        /// Moves the given device to the Cancel state and builds the failed result with the
        /// response code.
        /// </summary>
        public ProcessorResult CancelFwUpdate(Device device, ApiResponseCode responseCode, string err)
        {
            _deviceStateService.RequestStateTransition(Trigger.Cancel, device);
            return ProcessorResult.Failed(device.Key, err, responseCode);
        }

        /// <summary>
        /// Returns null to continue. The certificate is checked only for devices that download from
        /// this host and only when not hosted in IIS. A missing certificate file and an invalid
        /// certificate map to different response codes, and any other error counts as invalid.
        /// </summary>
        protected virtual ProcessorResult CheckPrecondition(Device targetDevice)
        {
            if (CanDeviceDownload && !EnvironmentHelper.IISHosted)
            {
                ApiResponseCode? certErr = null;
                try
                {
                    var certResult = CertificateHelper.ValidateCertificate();
                    if (!certResult.IsValid)
                    {
                        certErr = ApiResponseCode.HttpsCertificateInvalid;
                    }
                }
                catch (FileNotFoundException e)
                {
                    _logger.LogInformation(e, "No certificate is present -> no raucb updates will be possible");
                    certErr = ApiResponseCode.HttpsCertificateMissing;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot determine if a valid certificate is present -> no raucb updates will be possible");
                    certErr = ApiResponseCode.HttpsCertificateInvalid;
                }

                if (certErr != null)
                {
                    return CancelFwUpdate(targetDevice, certErr.Value, "No valid certificate configured");
                }
            }
            return null;

        }

        /// <summary>
        /// The target counts as connected through a parent when its serial differs from the
        /// state-update device, which selects the VZ trigger variants.
        /// </summary>
        protected bool IsConnectedVZ(Device targetDevice, Device stateUpdateDevice)
        {
            return targetDevice.SerialNumber != stateUpdateDevice.SerialNumber;
        }
    }
}
