/*
 * Runs one complete firmware update on a device and returns a ProcessorResult, picking one of
 * three flows from the device's IsCB, IsVZ2 and IsVZ1 flags. Each flow first finds the firmware
 * file for the requested version. It then gets the file onto the device, either by streaming it in
 * chunks of up to 65535 bytes through start/data/stop commands or by having a CB device fetch it
 * from a URL on this service. After that it polls or waits until programming reaches 100%, the
 * device reports a failure state, or a timeout runs out. Progress and outcome are reported as
 * state transitions on IDeviceStateService, and most failures go through CancelFwUpdate.
 * ExecuteFWUpdate must run first because it stores the caller's cancellation token in a field that
 * the upload and polling loops check. Two static fields are shared by all instances: a semaphore
 * that limits concurrent CB firmware transfers, and a cached certificate check that gates raucb
 * updates.
 */
using System.Diagnostics;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;
using BaseDevice = LorviRio.MgmtTool.Dal.Models.Device;
using FWUpdateState = LorviRio.MgmtTool.Shared.RallaRen.CBFWUpdateState;
using VZ2FWUpdateState = LorviRio.MgmtTool.Shared.RallaRen.VZ2FWUpdateState;


namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.Workers;


/// <summary>
/// Execution control wrapper, connecting to FWUpdateClient
/// </summary>
public class FWUpdateWorker : IFWUpdateWorkerDeprecated
{
    /// <summary>
    /// Command layer used for every device request in this class; each call gets its own
    /// short-lived token from NewCancellationToken.
    /// </summary>
    protected readonly Commands _cmds;
    protected readonly ILogger<FWUpdateWorker> _logger;
    protected readonly IOptionsSnapshot<HostingConfig> _hostingConfig;
    /// <summary>
    /// Supplies the base host address that CBWebDownloadFirmware puts in front of the firmware
    /// download path it sends to the device.
    /// </summary>
    protected readonly IHostManager _hostManager;

    /// <summary>
    /// Holds the caller's token for the update in progress. ExecuteFWUpdate sets it before any
    /// helper runs, and the helpers read this field because they take no token parameter.
    /// </summary>
    private CancellationToken _cancellationToken { get; set; }

    /// <summary>
    /// Six times the configured DeviceManagementConfig.CommunicationTimeout, used as milliseconds
    /// by CancellationTokenSource. For example, a configured 5000 gives each device command 30000
    /// ms.
    /// </summary>
    public int CommunicationTimeout { get; private set; }

    /// <summary>
    /// Supplies ProgrammingFWTimeoutInSec and DownloadingFWTimeoutInSec; each is multiplied by 1000
    /// where it is used to get milliseconds.
    /// </summary>
    private readonly FirmwareManagementConfig _options;
    /// <summary>
    /// Used only to drop a device's communicator: after a device has accepted its shutdown for
    /// restart, and after a failed update of a connected VZ.
    /// </summary>
    private readonly IRallaRenCommunicator _rallaRenCommunicator;
    private readonly IMapper _mapper;
    /// <summary>
    /// Lists the available firmware files by FW type or by model for TryGetFWFileFromVersion.
    /// </summary>
    private readonly IFWFileService _fwFileService;
    /// <summary>
    /// Receives every progress and state transition. It also performs the waits for a state to be
    /// left, for offline, for online and for the shutdown transition.
    /// </summary>
    private readonly IDeviceStateService _deviceStateService;
    /// <summary>
    /// Asked only whether a device is connected to the hub, which chooses between hub-reported
    /// state waits and direct polling of the device.
    /// </summary>
    private readonly IDeviceService _deviceService;

    /// <summary>
    /// Semaphore to limit parallel Firmware download. To prevent server freeze
    /// </summary>
    private static SemaphoreSlim _fwUpdateSemaphore;

    /// <summary>
    /// Determines if the currently installed certificate can be used.
    /// Stored in static field, because the validation should be executed, once on startup of the api service.
    /// </summary>
    private static ApiResponseCode? _hasValidCertificate;

    /// <summary>
    /// Stores the injected services; the only work done here is deriving CommunicationTimeout and
    /// the one-time creation of the shared semaphore.
    /// </summary>
    public FWUpdateWorker(
        ILogger<FWUpdateWorker> logger,
        Commands commands,
        IRallaRenCommunicator rallaRenCommunicator,
        IOptions<FirmwareManagementConfig> fwMgmtOptions,
        IMapper mapper,
        IFWFileService fWFileService,
        IDeviceStateService deviceStateService,
        IOptions<DeviceManagementConfig> options,
        IHostManager hostManager,
        IDeviceService deviceService)
    {
        _logger = logger;
        _cmds = commands;
        _rallaRenCommunicator = rallaRenCommunicator;
        _options = fwMgmtOptions.Value;
        _mapper = mapper;
        _fwFileService = fWFileService;
        _deviceStateService = deviceStateService;
        CommunicationTimeout = options.Value.CommunicationTimeout * 6;
        _hostManager = hostManager;
        _deviceService = deviceService;

        // Only the first instance that finds the static semaphore null creates it, using the
        // ParallelFwUpdateAmount in effect at that moment; later instances reuse it. For example,
        // a value of 2 lets two CB transfers run and makes a third wait in WaitAsync until one
        // releases.
        if (_fwUpdateSemaphore == null)
        {
            _logger.LogInformation("Initialize FWUpdateWorker with {setting}={value}", nameof(options.Value.ParallelFwUpdateAmount), options.Value.ParallelFwUpdateAmount);
            _fwUpdateSemaphore = new SemaphoreSlim(options.Value.ParallelFwUpdateAmount);
        }

    }

    /// <summary>
    /// Executes a whole Firmware-Update on the given device.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <param name="payload">Device version to be updated</param>
    /// <param name="targetDevice">The device, the payload needs to be applied to (can be VZ1-PP, VZ2-TP or PP device)</param>
    /// <param name="parentDevice">The main device of the given VZ (to manage device-state database updates) => can be VZ1-PP, VZ2-TP or PP device</param>
    /// <returns></returns>
    public async Task<ProcessorResult> ExecuteFWUpdate(CancellationToken cancellationToken, FirmwareActionPayloadDto payload, BaseDevice targetDevice, BaseDevice parentDevice = null)
    {
        // Must be assigned before dispatch, because every upload and polling loop below calls
        // ThrowIfCancellationRequested on this field.
        _cancellationToken = cancellationToken;

        // The flags are tested in the order CB, VZ2, VZ1, so a device with more than one flag set
        // takes the first matching flow. A device with none of them falls through to a failed
        // result.
        if (targetDevice.IsCB)
        {
            var result = await ExecuteCBFWUpdate(payload, targetDevice);
            return result;
        }
        else if (targetDevice.IsVZ2)
        {
            // Commands are sent to targetDevice, while state transitions go to parentDevice when
            // it is given.
            var result = await ExecuteVZ2FWUpdate(payload, targetDevice, parentDevice);
            return result;
        }
        else if (targetDevice.IsVZ1)
        {
            var result = await ExecuteVZFWUpdate(payload, targetDevice, parentDevice);
            return result;
        }

        // Logs the parent's key when there is one, so the warning is attributed to the main device
        // of the VZ.
        _logger.LogWarning("/S={serial} Device does not support RallaRen", (parentDevice ?? targetDevice).Key);
        return ProcessorResult.Failed(targetDevice.Key, "Device does not support RallaRen", ApiResponseCode.ActionFailed);
    }

    #region FW-Model search

    /// <summary>
    /// Gets concrete FW-file from given device and version.
    /// </summary>
    /// <param name="dev"></param>
    /// <param name="version"></param>
    /// <param name="file"></param>
    /// <returns></returns>
    private bool TryGetFWFileFromVersion(BaseDevice dev, FWVersionDto version, out FWFile file)
    {
        // Collects the files for the device's FW type first and appends those for its model, then
        // takes the first whose Version equals the requested one. A type match therefore wins over
        // a model match with the same version. An empty or null model skips the model lookup. When
        // nothing matches, file is null and the method returns false.
        var allMatchingFiles = _fwFileService.GetVersions(dev.DeviceType.FWType).ToList();

        if (!string.IsNullOrEmpty(dev.Model))
            allMatchingFiles.AddRange(_fwFileService.GetVersions(dev.Model));

        file = allMatchingFiles.FirstOrDefault(f => f.Version == version.Version);
        return file != null;
    }

    #endregion


    /// <summary>
    /// Creates a new Cancellation token, controlling execution time of non deterministic communication calls.
    /// </summary>
    /// <param name="timeout">Overrides the default timeout with the given value.</param>
    /// <returns></returns>
    private CancellationTokenSource NewCancellationToken(int? timeout = null)
    {
        // With no argument, the source falls back to CommunicationTimeout. The source cancels
        // itself after that many milliseconds, so each wrapped command gets its own deadline
        // instead of sharing one for the whole update.
        if (!timeout.HasValue)
            timeout = CommunicationTimeout;

        return new CancellationTokenSource(timeout.Value);
    }


    #region Download

    /// <summary>
    /// Direct download and transfer of firmware to device.
    /// </summary>
    /// <param name="dev"></param>
    /// <param name="file"></param>
    /// <returns></returns>
    private async Task<bool> CBDownloadFirmware(BaseDevice dev, FWFile file)
    {
        // Streams the file straight to a CB device in three steps: a start command with the total
        // length, data commands carrying chunks of up to 65535 bytes, then a stop command. The
        // shared semaphore is held only across the start and data phases; the stop command is sent
        // after it is released.
        var sw = Stopwatch.StartNew();
        var functionName = $"/S={dev.SerialNumber} {nameof(CBDownloadFirmware)} ({dev.Address}, {file.Version})";
        int progress = 0;
        CommResults result;
        int currentPercentage = 0;

        // The 0% uploading state is requested before the semaphore wait, so a device queued behind
        // other transfers already shows as uploading.
        _deviceStateService.RequestStateTransition(Trigger.UploadingFW, dev, progress: 0);

        try
        {
            // WaitAsync is called without a token, so a queued transfer waits for a free slot even
            // if the update token is cancelled in the meantime. The loop notices the cancellation
            // only once the slot is taken.
            await _fwUpdateSemaphore.WaitAsync();
            _logger.LogInformation(functionName + " Download firmware ...");
            using (var fwFileStream = File.Open(Path.Combine(file.Path, file.FileName), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is cast to int for position tracking and sent to the device as uint.
                // The file must therefore fit in int.MaxValue bytes.
                var fwFileLength = (int) fwFileStream.Length;
                using (var shortCTS = NewCancellationToken())
                    result = await _cmds.SetCBFWUpdateStart(shortCTS.Token, dev, (uint) fwFileLength);

                if (result != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to send 'Start FW Update' command ({result})");
                    return false;
                }

                // Example for a 200000-byte file: divisor is 0.0005. Chunks bring the position to
                // 65535, 131070 and 196605, which report 32%, 65% and 98%. The fourth read returns
                // 3395 bytes and reaches 100%.
                var actFilePosition = 0;
                var dataBlock = new byte[65535]; // 64KB max data-block size
                var readBytes = 0;
                var divisor = 100.0 / fwFileLength;

                _logger.LogDebug($"{functionName}: Starting FW file upload ({fwFileLength} bytes)...");

                // Runs until the bytes sent add up to the length read when the file was opened; a
                // failed data command or a cancellation ends it early.
                while (actFilePosition != fwFileLength)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    //Upload data
                    readBytes = fwFileStream.Read(dataBlock);

                    // Fixes the RAM problem when updating multiple devices
                    if (readBytes < dataBlock.Length)
                    {
                        // Shrinks the buffer to the size of the final partial read, so the last
                        // data command carries only file bytes and not leftovers from the previous
                        // chunk. The loop ends after that chunk, so the smaller buffer is never
                        // reused.
                        Array.Resize(ref dataBlock, readBytes);
                    }

                    using (var shortCTS = NewCancellationToken())
                        result = await _cmds.SetCBFWUpdateData(shortCTS.Token, dev, dataBlock, CommunicationTimeout);

                    if (result != CommResults.OK)
                    {
                        _logger.LogError($"{functionName}: Failed to send 'FW Update Data' command ({result})");
                        return false;
                    }

                    actFilePosition += readBytes;

                    currentPercentage = (int) Math.Floor(actFilePosition * divisor);
                    // A transition is requested only when the whole-number percentage rises, which
                    // keeps state updates to at most one per percent.
                    if (currentPercentage > progress)
                    {
                        progress = currentPercentage;
                        _deviceStateService.RequestStateTransition(Trigger.UploadingFW, dev, progress: progress);
                    }
                }
                // Reports 100% explicitly after the loop, so the final state is set even if
                // multiplying the position by the divisor floors to 99.
                _deviceStateService.RequestStateTransition(Trigger.UploadingFW, dev, progress: 100);
                _logger.LogDebug($"{functionName}: Finished FW file upload in {sw.ElapsedMilliseconds / 1000.0}s ({actFilePosition} bytes uploaded)");
            }
        }
        finally
        {
            _logger.LogInformation(functionName + " Download firmware FINISHED");
            // Released in finally, so an early return on a failed command or a cancellation
            // exception also frees the slot for other devices.
            _fwUpdateSemaphore.Release();
        }


        // The stop command runs outside the try, after the slot has been released; if it fails the
        // method returns false with no state transition.
        using (var shortCTS = NewCancellationToken())
                result = await _cmds.SetCBFWUpdateDataStop(shortCTS.Token, dev);

        if (result != CommResults.OK)
        {
            _logger.LogError($"{functionName}: Failed to send 'Stop FW Update' command ({result})");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Makes the CB device pull the firmware from this service instead of streaming it, then waits
    /// for the device to finish downloading. The wgz URL is
    /// {host}/api/fw/download/{FWType}/{Version}.wgz. The raucb URL is
    /// {host}/api/fw/download/{Model}/{Version}.raucb with the serial number as a query parameter.
    /// Any exception, including cancellation, is logged and turned into false.
    /// </summary>
    public async Task<bool> CBWebDownloadFirmware(BaseDevice dev, FWFile file, bool isRauc)
    {
        // Starts as an empty string so the catch block can still log a value if GetHost throws.
        var url = string.Empty;
        try
        {
            url = _hostManager.GetHost(dev);
            url = $"{(!isRauc ? $"{url}/api/fw/download/{file.FWType}/{file.Version}.wgz" : $"{url}/api/fw/download/{dev.Model}/{file.Version}.raucb?serialNumber={dev.SerialNumber}")}";
            _logger.LogDebug($"/S={{serial}} Start downloading firmware <{file.Version}> from <{url}> for <{(isRauc ? "rauc" : "wgz")}", dev.SerialNumber);
            _deviceStateService.RequestStateTransition(Trigger.FirmwareDownloading, dev, progress: 0);

            // The transfer slot is held for the whole download and its follow-up wait, including
            // raucb polling, until the finally block releases it.
            await _fwUpdateSemaphore.WaitAsync();
            _logger.LogInformation($"/S={{serial}} Download firmware <{{fw}}> ...", dev.SerialNumber, file.Version);

            using (var cts = NewCancellationToken())
            {
                // isRauc selects which download command is started; both use the same token and
                // therefore the same CommunicationTimeout deadline.
                var taskResult = isRauc ? _cmds.CBRaucFirmwareDownload(dev, cts.Token, url) : _cmds.CBFirmwareDownload(dev, cts.Token, url, file.Version);
                var result = await taskResult;
                if (result != CommResults.OK)
                {
                    _logger.LogError($"/S={{serial}} Start downloading firmware <{file.Version}> from <{url}> for <{(isRauc ? "rauc" : "wgz")} FAILED", dev.SerialNumber);
                    return false;
                }

                // Devices that are not hub connected give no state change to wait on, so success
                // is decided by polling the raucb status until Succeeded, Failed or the
                // programming timeout.
                if (!_deviceService.IsConnectedToHub(dev.DeviceId))
                {
                    // RAUC PP does not respond to the CBFirmwareDownload request like the VZ2 or Header do,
                    // so we have to fall back to the same mechanism as we use for the VZ1.
                    var raucbSuccess = await WaitForRaucbEndState(dev);
                    _logger.Log(raucbSuccess ? LogLevel.Debug : LogLevel.Error, $"/S={{serial}} Polling RaucbEndState " + (!raucbSuccess ? " FAILED" : ""), dev.SerialNumber);
                    return raucbSuccess;
                }

                // Wait for state leave DownloadFW
                var downloadingFWTimeoutMs = _options.DownloadingFWTimeoutInSec * 1000;
                // A separate deadline taken from DownloadingFWTimeoutInSec; for example, 600 gives
                // 600000 ms for the device to leave DownloadingFW.
                var cancellationTokenSource = new CancellationTokenSource(downloadingFWTimeoutMs);

                // Waits on the hub-reported state rather than polling the device. The
                // ExitWithError handling ends the wait unsuccessfully if the device disconnects
                // during the download, and the token above bounds it in time.
                var downloadSuccess = await _deviceStateService.WaitForStateLeave(dev,
                    OperatingState.DownloadingFW,
                    initialDelay: 0,
                    DisconnectEventHandling.ExitWithError,
                    cancellationTokenSource.Token,
                    OperatingState.ProgrammingFW);
                _logger.Log(downloadSuccess ? LogLevel.Debug : LogLevel.Error, $"/S={{serial}} Waiting for finished download" + (!downloadSuccess ? " FAILED" : ""), dev.SerialNumber);
                return downloadSuccess;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"/S={{serial}} Failed to download firmware <{file.Version}> from <{url}>", dev.SerialNumber);
            return false;
        }
        finally
        {
            _logger.LogInformation("/S={serial} Download firmware <{fw}> FINISHED", dev.SerialNumber, file.Version);
            _fwUpdateSemaphore.Release();
        }
    }

    /// <summary>
    /// Waits for programming to finish after a web download, using one of two signals. For a device
    /// that is not hub connected, it waits for the device to go offline. For a hub-connected
    /// device, it waits for the device to leave ProgrammingFW. Exceptions are logged and reported
    /// as false.
    /// </summary>
    private async Task<bool> CBWebFirmwareProgramming(BaseDevice dev)
    {
        try
        {
            if (!_deviceService.IsConnectedToHub(dev.DeviceId))
            {
                // Device is not connected to hub, wait unti device leaves online-state.
                _logger.LogDebug($"/S={{serial}} Waiting for offline ...", dev.Key);
                // The offline wait's own result is not used. Success is judged only by whether the
                // update token has been cancelled by the time the wait returns.
                await _deviceStateService.WaitUntilOffline(dev, _cancellationToken, false);
                var wasSuccesfull = !_cancellationToken.IsCancellationRequested;
                _logger.Log(wasSuccesfull ? LogLevel.Debug : LogLevel.Error, $"/S={{serial}} Waiting for offline finished with result <{{rs}}>", dev.Key, wasSuccesfull);
                return wasSuccesfull;
            }

            var programmingTimeoutMs = _options.ProgrammingFWTimeoutInSec * 1000;
            var cancellationTokenSource = new CancellationTokenSource(programmingTimeoutMs);

            _logger.LogTrace($"/S={{serial}} Waiting to leave ProgrammingFW ...", dev.Key);

            // Unlike the download wait, this one starts after a 500 delay and uses
            // DisconnectEventHandling.Exit. It is bounded by ProgrammingFWTimeoutInSec.
            var result = await _deviceStateService.WaitForStateLeave(dev, OperatingState.ProgrammingFW, 500, DisconnectEventHandling.Exit, cancellationTokenSource.Token, OperatingState.Online);

            _logger.Log(result ? LogLevel.Trace : LogLevel.Error, "/S={serial} Waiting to leave ProgrammingFW finished with <{result}>", dev.Key, result);

            if (!result)
            {
                _logger.LogWarning("Waiting for firmware-programming timed-out after <{settingsValue}sec> on device <{dev}>", _options.ProgrammingFWTimeoutInSec, dev.SerialNumber);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "/S={serial} Failed to detect Firmware-programming progress", dev.SerialNumber);
            return false;
        }
    }

    /// <summary>
    /// Manages Firmware programming on a CB-PP device
    /// </summary>
    /// <param name="dev"></param>
    /// <returns></returns>
    private async Task<bool> CBFirmwareProgramming(BaseDevice dev)
    {
        // Polls a CB device in two phases. First it polls every 500 ms until the state is
        // Programming or ValidationFailed; this phase has no timer and is ended only by
        // cancellation or a failed state query. Then it polls until progress reaches 100,
        // validation fails, or ProgrammingFWTimeoutInSec passes. It returns true only when
        // progress is exactly 100.
        var functionName = "/S=" + dev.SerialNumber + " " + nameof(CBFirmwareProgramming);

        int progress = 0;
        int progressLastProgrammer = 0;
        int programmingTimeout = _options.ProgrammingFWTimeoutInSec * 1000;

        var swProgrammingFW = new Stopwatch();
        // Starting at Undefined makes the first loop query the device at least once.
        var cbState = FWUpdateState.Undefined;

        // Wait for programming to start
        while (cbState != FWUpdateState.Programming && cbState != FWUpdateState.ValidationFailed)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            using (var shortCTS = NewCancellationToken())
            {
                var startResultState = await _cmds.GetCBFWUpdateState(shortCTS.Token, dev);
                if (startResultState.CommResult != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to get FW update state ({startResultState.CommResult})");
                    return false;
                }

                cbState = startResultState.Value;
                // Value2 of the state reply carries the programmer's percentage.
                progressLastProgrammer = startResultState.Value2;
            }

            await Task.Delay(500);
        }

        // Reports programming at 0% even if the last reply already carried a higher percentage;
        // the second loop brings it up to date on its first poll.
        _deviceStateService.RequestStateTransition(Trigger.ProgrammingFW, dev, progress: progress);
        swProgrammingFW.Start();

        // Wait for programming to finish (target 100%)
        CommandResult<FWUpdateState, int> cmdResultState = null;
        // The stopwatch starts only once programming has begun, so time spent waiting for the
        // Programming state does not count against the timeout.
        while (progress < 100 && cbState != FWUpdateState.ValidationFailed && swProgrammingFW.ElapsedMilliseconds < programmingTimeout)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            using (var shortCTS = NewCancellationToken())
            {
                cmdResultState = await _cmds.GetCBFWUpdateState(shortCTS.Token, dev);

                // If VZ is switched of by external device, we cannot assume 100% completion because connection loss does not trigger report due to mounted BIOS thus give one more attempt
                if (cmdResultState.CommResult == CommResults.NOK && progress > 50 && dev.IsMgmtHubDevice)
                {
                    cbState = FWUpdateState.FirmwareUpdated;
                    progressLastProgrammer = 100;
                }
                else if (cmdResultState.CommResult == CommResults.OK)
                {
                    cbState = cmdResultState.Value;
                    progressLastProgrammer = cmdResultState.Value2;
                }
                else
                {
                    _logger.LogError($"{functionName}: Failed to get FW update state ({cmdResultState.CommResult})");
                    return false;
                }

                // Progress only increases, so a lower value reported by the device is ignored.
                if (progress < progressLastProgrammer)
                {
                    progress = progressLastProgrammer;
                    _deviceStateService.RequestStateTransition(Trigger.ProgrammingFW, dev, progress: progress);
                }
            }
            await Task.Delay(500);
        }

        // Checked again after the loop, so a cancellation during the last delay throws instead of
        // returning a result.
        _cancellationToken.ThrowIfCancellationRequested();

        swProgrammingFW.Stop();

        // Any exit below 100, whether from ValidationFailed or from the timer, returns false.
        if (progress != 100)
        {
            _logger.LogError($"{functionName}: Programming FW timed out after {programmingTimeout / 1000}s, lastResult: {cmdResultState?.CommResult}, ResultValue: {cmdResultState?.Value}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Waits till the PP has finished its FW-update via rauc-b.
    /// </summary>
    /// <param name="dev"></param>
    /// <returns></returns>
    private async Task<bool> WaitForRaucbEndState(BaseDevice dev)
    {
        // Polls raucb status every 500 ms after a 1.5 s initial pause. Succeeded returns true,
        // while Failed or a failed status query returns false. Percentages above the last one
        // reported become ProgrammingFW transitions.
        var functionName = "/S=" + dev.SerialNumber + " " + nameof(WaitForRaucbEndState);
        int lastProgress = 0;
        // One deadline of ProgrammingFWTimeoutInSec covers the initial pause and all polls; for
        // example, 300 gives 300000 ms in total.
        using var timeOutCancellation = new CancellationTokenSource(_options.ProgrammingFWTimeoutInSec * 1000);
        await Task.Delay(1500); // wait a bit, till there is any response from the protocol
        CBRaucFWUpdateStatusResponse status = null;
        while (!timeOutCancellation.Token.IsCancellationRequested)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            using (var shortCTS = NewCancellationToken())
            {
                var result = await _cmds.GetCBRaucFWUpdateState(shortCTS.Token, dev, true);
                if (result.CommResult != CommResults.OK)
                {
                    _logger.LogWarning("/S={serial} CommResult: {commResult}. FWUpdate FAILED", dev.Key, result.CommResult);
                    return false;
                }
                else
                {
                    status = result.Value;
                    if (status.UpdateStatus == CBRaucFWUpdateState.Succeeded)
                    {
                        _logger.LogInformation("/S={serial} Received ss={sourceStatus}, version={version}, us=<{updateState}>, progress={progress}. FWUpdate FINSHED.", dev.Key, status?.SourceStatus, status?.Version, status?.UpdateStatus, status?.Progress);
                        return true;
                    }
                    if (status.UpdateStatus == CBRaucFWUpdateState.Failed)
                    {
                        _logger.LogWarning("/S={serial} Received ss={sourceStatus}, version={version}, us=<{updateState}>, progress={progress}. FWUpdate FAILED.", dev.Key, status?.SourceStatus, status?.Version, status?.UpdateStatus, status?.Progress);
                        return false;
                    }
                    // Progress is reported only when it rises, so repeated or lower values cause
                    // no transition.
                    if (lastProgress < status.Progress)
                    {
                        lastProgress = status.Progress;
                        _deviceStateService.RequestStateTransition(Trigger.ProgrammingFW, dev, progress: lastProgress);
                    }
                }
            }
            await Task.Delay(500);
        }
        // The loop ends only once the timeout token is cancelled, so reaching this point means a
        // timeout and the expression evaluates to false.
        return !timeOutCancellation.Token.IsCancellationRequested;
    }

    private async Task<ProcessorResult> ExecuteCBFWUpdate(FirmwareActionPayloadDto payload, BaseDevice targetDevice)
    {
        // Runs the CB flow. It resolves the file, and for raucb files checks support and, unless
        // hosted in IIS, the certificate. It then runs web download plus web programming for hub
        // devices or raucb files, and direct download plus polled programming otherwise. On
        // success it requests the shutdown transition and drops the communicator.
        var functionName = $"/S={targetDevice.SerialNumber} {nameof(ExecuteCBFWUpdate)} ({payload.FirmwareVersion.Version})";
        var result = false;

        _logger.LogDebug(functionName + ": Starting FW update...");


        if (TryGetFWFileFromVersion(targetDevice, payload.FirmwareVersion, out var file))
            _logger.LogDebug($"{functionName}: Resolved FW-File '{file.FileName}' from VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType}");
        else
        {
            _logger.LogError($"{functionName}: Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType})");
            return CancelFwUpdate(targetDevice, ApiResponseCode.FWNotFound, $"Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version}");
        }

        // Raucb files are refused with ActionFailed unless FWHelper.IsRaucSupported accepts the
        // device.
        if (file.IsRaucb)
        {
            if (!FWHelper.IsRaucSupported(targetDevice))
            {
                _logger.LogError($"{functionName}: Cannot update {payload.FirmwareVersion.Version} as raucb is not supported below 1.56");
                return CancelFwUpdate(targetDevice, ApiResponseCode.ActionFailed, "Raucb is not supported below 1.56");
            }

            if (!EnvironmentHelper.IISHosted)
            {
                // The raucb update needs a secure connection to the api service, which can be guaranteed to be trustworthy by color-management.
                // So if the certificates are not correctly set, this action cannot be processed and has to be cancelled.
                var hasValidCertResult = IsValidCertificateConfigured();
                if (hasValidCertResult != ApiResponseCode.OK)
                {
                    return CancelFwUpdate(targetDevice, hasValidCertResult, "No valid certificate configured");
                }
            }
        }

        try
        {
            ProcessorResult response = null;

            // Hub devices take the web path even for wgz files, and raucb files take it whether or
            // not the device is on the hub.
            if (targetDevice.IsMgmtHubDevice || file.IsRaucb)
            {
                // The && short-circuits, so the programming wait runs only after a successful
                // download. Failures here return through GetResponse rather than CancelFwUpdate,
                // so no Cancel transition is requested for them.
                if (!(result = await CBWebDownloadFirmware(targetDevice, file, file.IsRaucb) &&
                            await CBWebFirmwareProgramming(targetDevice)))
                {
                    response = GetResponse(result, targetDevice);
                }
            }
            else
            {
                if (!(result = await CBDownloadFirmware(targetDevice, file) &&
                            await CBFirmwareProgramming(targetDevice)))
                {
                    response = GetResponse(result, targetDevice);
                }
            }

            if (response != null)
            {
                _logger.LogWarning($"{functionName} Update failed");
                return response;
            }

            // If firmware update was successfully processed in CC manually trigger a shutdown request
            result = await _deviceStateService.RequestShutdownStateTransition(targetDevice, _cancellationToken, false);
            if (result)
            {
                _rallaRenCommunicator.RemoveCommunicator(targetDevice);
            }

            return GetResponse(result, targetDevice);
        }
        catch (Exception exc)
        {
            // Exceptions, including the OperationCanceledException thrown by the loops on
            // cancellation, become ActionFailed with a Cancel transition.
            _logger.LogError(exc, $"{functionName}: Unexpected exception occurred");
            return CancelFwUpdate(targetDevice, ApiResponseCode.ActionFailed, "Unexpected error occurred");
        }
    }

    /// <summary>
    /// enables to set device state to idle after canceling fw-update
    /// </summary>
    /// <param name="device"></param>
    public ProcessorResult CancelFwUpdate(BaseDevice device, ApiResponseCode responseCode, string err)
    {
        // Resets the device through the Cancel trigger with progress 0, then returns a failed
        // result carrying the given code and message.
        _deviceStateService.RequestStateTransition(Trigger.Cancel, device, progress: 0);

        return ProcessorResult.Failed(device.Key, err, responseCode);
    }


    /// <summary>
    /// Requests the same Cancel transition without building a result.
    /// </summary>
    public void CancelFwUpdate(BaseDevice device)
    {
        _deviceStateService.RequestStateTransition(Trigger.Cancel, device, progress: 0);
    }

    /// <summary>
    /// Maps the flag to a result for the device key; a failure carries no message or response code.
    /// </summary>
    private static ProcessorResult GetResponse(bool rs, BaseDevice targetDevice)
    {
        if (rs)
            return ProcessorResult.Succeded(targetDevice.Key);


        return ProcessorResult.Failed(targetDevice.Key);
    }

    /// <summary>
    /// Returns the cached certificate verdict, computing it only on the first call. A valid
    /// certificate gives OK and an invalid one gives HttpsCertificateInvalid. FileNotFoundException
    /// maps to HttpsCertificateMissing, and any other exception to HttpsCertificateInvalid.
    /// Whatever is stored is returned on every later call by any instance.
    /// </summary>
    private ApiResponseCode IsValidCertificateConfigured()
    {
        if (!_hasValidCertificate.HasValue)
        {
            try
            {
                var validationResult = CertificateHelper.ValidateCertificate();
                _hasValidCertificate = validationResult.IsValid ? ApiResponseCode.OK : ApiResponseCode.HttpsCertificateInvalid;
            }
            catch (FileNotFoundException e)
            {
                _logger.LogInformation(e, "No certificate is present -> no raucb updates will be possible");
                _hasValidCertificate = ApiResponseCode.HttpsCertificateMissing;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cannot determine if a valid certificate is present -> no raucb updates will be possible");
                _hasValidCertificate = ApiResponseCode.HttpsCertificateInvalid;
            }
        }


        return _hasValidCertificate.Value;
    }

    #endregion

    #region VZ2

    /// <summary>
    /// Executes a whole Firmware-Update on the given VZ2 device.
    /// </summary>
    /// <param name="payload">Device version to be updated</param>
    /// <param name="targetDevice">The device, the payload needs to be applied to (can be VZ2-TP or PP device)</param>
    /// <param name="parentDevice">The main device of the given VZ (to manage device-state database updates) => can be VZ2-TP or PP device</param>
    /// <returns></returns>
    private async Task<ProcessorResult> ExecuteVZ2FWUpdate(FirmwareActionPayloadDto payload, BaseDevice targetDevice, BaseDevice parentDevice = null)
    {
        // Commands go to targetDevice while state transitions go to dev, the parent when one is
        // given. Failures before the power query cancel targetDevice; later failures cancel dev.
        var dev = parentDevice ?? targetDevice;
        var functionName = $"/S={targetDevice.SerialNumber} {nameof(ExecuteVZ2FWUpdate)}({dev.Address}, {payload.FirmwareVersion.Version})";
        var progress = 0;
        int currentPercentage = 0;
        var result = false;
        var powerOn = false;

        // A non-null ConnectedDevice selects the Hub upload and programming triggers and is passed
        // to the shutdown and online waits.
        var isConnectedVZ = payload.ConnectedDevice != null;

        _logger.LogDebug(functionName + ": Starting FW update...");

        try
        {
            // Measures the whole update up to the shutdown request, for the final timing log.
            var sw = Stopwatch.StartNew();

            if (TryGetFWFileFromVersion(targetDevice, payload.FirmwareVersion, out var file))
                _logger.LogInformation($"{functionName}: Resolved FW-File '{file.FileName}' from VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType}");
            else
            {
                _logger.LogError($"{functionName}: Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version} and FWType {targetDevice.DeviceType.FWType})");
                return CancelFwUpdate(targetDevice, ApiResponseCode.FWNotFound, $"Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version}");
            }

            // Store if the power state was on before the update (it will be restored, when the update was successfull = the device was restarted after the update)
            CommandResult<VZPower> powerResult;
            // The power state is read from targetDevice; a failed read aborts before anything is
            // sent to the device.
            using (var shortCTS = NewCancellationToken())
                powerResult = await _cmds.GetVZPower(shortCTS.Token, targetDevice, true);

            if (powerResult.CommResult != CommResults.OK)
            {
                _logger.LogError($"{functionName}: Failed to get power state ({powerResult.CommResult})");
                return CancelFwUpdate(targetDevice, ApiResponseCode.ActionFailed, $"Failed to get power state");
            }

            // Decides two things later: whether to wait for the device to come back and switch
            // power on again, and which transition the finally block requests.
            powerOn = powerResult.Value == VZPower.On;

            CommResults cmdResult;

            // Uses the same chunked upload scheme as the CB path but without the shared semaphore,
            // so VZ2 transfers are not limited in number.
            using (var fwFileStream = File.Open(Path.Combine(file.Path, file.FileName), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var uploadingTrigger = isConnectedVZ ? Trigger.UploadingHubFW : Trigger.UploadingFW;

                _deviceStateService.RequestStateTransition(uploadingTrigger, dev, progress: 0);

                var fwFileLength = (int) fwFileStream.Length;

                using (var shortCTS = NewCancellationToken())
                    cmdResult = await _cmds.SetVZ2FWUpdateStart(shortCTS.Token, targetDevice, (uint) fwFileLength);

                if (cmdResult != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to send 'Start FW Update' command ({cmdResult})");
                    return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to Start FW Update");
                }

                var actFilePosition = 0;
                var dataBlock = new byte[65535]; // 64KB max data-block size
                var readBytes = 0;
                var divisor = 100.0 / fwFileLength;

                _logger.LogDebug($"{functionName}: Starting FW file upload ({fwFileLength} bytes)...");

                #region Upload FW file to VZ
                while (actFilePosition != fwFileLength)
                {
                    _cancellationToken.ThrowIfCancellationRequested();

                    //Upload data
                    readBytes = fwFileStream.Read(dataBlock);

                    // Shrinks the buffer for the final partial chunk so only file bytes are sent,
                    // as in the CB upload.
                    if (readBytes < dataBlock.Length)
                    {
                        Array.Resize(ref dataBlock, readBytes);
                    }
                
                    using (var shortCTS = NewCancellationToken())
                        cmdResult = await _cmds.SetVZ2FWUpdateData(shortCTS.Token, targetDevice, dataBlock, CommunicationTimeout);

                    if (cmdResult != CommResults.OK)
                    {
                        _logger.LogError($"{functionName}: Failed to send 'FW Update Data' command ({cmdResult})");
                        return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to update data");
                    }

                    actFilePosition += readBytes;

                    currentPercentage = (int) Math.Floor(actFilePosition * divisor);
                    if (currentPercentage > progress)
                    {
                        progress = currentPercentage;
                        _deviceStateService.RequestStateTransition(uploadingTrigger, dev, progress: progress);
                    }
                }

                _deviceStateService.RequestStateTransition(uploadingTrigger, dev, progress: 100);
                _logger.LogDebug($"{functionName}: Finished FW file upload in {sw.ElapsedMilliseconds / 1000.0}s ({actFilePosition} bytes uploaded)");
            }

            using (var shortCTS = NewCancellationToken())
                cmdResult = await _cmds.SetVZ2FWUpdateStop(shortCTS.Token, targetDevice);

            if (cmdResult != CommResults.OK)
            {
                _logger.LogError($"{functionName}: Failed to send 'Stop FW Update' command ({cmdResult})");
                return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to stop update");
            }

            // Programming deadline in milliseconds; the stopwatch for it is started only after
            // installation has been reported.
            var programmingTimeout = _options.ProgrammingFWTimeoutInSec * 1000;
            var swProgrammingFW = new Stopwatch();
            var vz2State = VZ2FWUpdateState.Undefined;

            // Wait for programming to start
            while (vz2State != VZ2FWUpdateState.PackageInstalled && vz2State != VZ2FWUpdateState.AbortIntegrityCheck)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                using (var shortCTS = NewCancellationToken())
                {
                    var cmdResultState = await _cmds.GetVZ2FWUpdateState(shortCTS.Token, targetDevice);
                    if (cmdResultState.CommResult != CommResults.OK)
                    {
                        _logger.LogError($"{functionName}: Failed to get FW update state ({cmdResultState.CommResult})");
                        return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to get update state");
                    }

                    vz2State = cmdResultState.Value;
                }

                await Task.Delay(500);
            }

            _logger.LogDebug($"{functionName}: Proceed with FW update state '{vz2State}' ...");

            // Reset because it still holds the upload percentage of 100, which would end the next
            // loop at once.
            progress = 0;

            var stateTrigger = isConnectedVZ ? Trigger.ProgrammingHub : Trigger.ProgrammingFW;

            _deviceStateService.RequestStateTransition(stateTrigger, dev, progress: progress);

            swProgrammingFW.Start();

            // Wait for programming to finish (target 100% and state = 'FirmwareUpdated')
            while (progress < 100 && vz2State != VZ2FWUpdateState.AbortIntegrityCheck && swProgrammingFW.ElapsedMilliseconds < programmingTimeout)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                using (var shortCTS = NewCancellationToken())
                {
                    var cmdResultState = await _cmds.GetVZ2FWUpdateState(shortCTS.Token, targetDevice);
                    _logger.LogTrace($"{functionName}: FW update state ({cmdResultState.CommResult}): {cmdResultState.Value}");

                    // Apparently, after a successfull update with a reboot the progress is at 84% at startup and delivers a false postive of a successfull update and a reboot
                    //  the update is still running and we proceed to the shutdown which 
                    //  problem solved by a modified firmware update of the VZ
                    if ((cmdResultState.CommResult == CommResults.OK)
                        && cmdResultState.Value == VZ2FWUpdateState.Reboot)
                    {
                        _logger.LogInformation($"{functionName}: Proceed after 'Reboot' response with progress '100' after '{currentPercentage}' ...");
                        progress = 100;
                    }
                    // Bad Or Missing Firmware Package exists, because B1 sent 89% but did not send => ask me only for reboot
                    else if (cmdResultState.CommResult != CommResults.OK
                        && progress > 90)
                    {
                        _logger.LogInformation($"{functionName}: Proceed with hardcoded FW update progress '100' after '{currentPercentage}' ...");
                        progress = 100;
                    }
                    // SPB sends a progess < B1 in updtate a new Firmware with SPB. So we must set B1-Firmware on progress = 100
                    else if (cmdResultState.CommResult != CommResults.OK)
                    {
                        _logger.LogError($"{functionName}: Failed to get FW update state ({cmdResultState.CommResult})");
                        return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to get update state");
                    }
                    else
                    {
                        vz2State = cmdResultState.Value;

                        // The progress query reuses the state query's token, so both share that
                        // one CommunicationTimeout deadline.
                        var cmdResultProgress = await _cmds.GetVZ2FWUpdateProgress(shortCTS.Token, targetDevice);

                        currentPercentage = cmdResultProgress.Value;

                        if (progress < currentPercentage)
                        {
                            progress = currentPercentage;
                            _deviceStateService.RequestStateTransition(stateTrigger, dev, progress: progress);
                        }
                    }
                }

                await Task.Delay(500);
            }

            _cancellationToken.ThrowIfCancellationRequested();

            swProgrammingFW.Stop();

            // AbortIntegrityCheck or the timer leaves progress below 100, and the update is
            // cancelled with "Programming timeout".
            if (progress != 100)
            {
                _logger.LogError($"{functionName}: Programming FW timed out after {programmingTimeout / 1000}s, progress={progress}");
                return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Programming timeout");
            }
            #endregion


            #region Reboot VZ
            _logger.LogDebug(functionName + ": Start waiting for shutdown ...");

            // The shutdown wait gets the longer programming timeout instead of
            // CommunicationTimeout; result is assigned only here, and the finally block depends on
            // it.
            using (var shortCTS = NewCancellationToken(_options.ProgrammingFWTimeoutInSec * 1000))
                result = await _deviceStateService.RequestShutdownStateTransition(dev, shortCTS.Token, isConnectedVZ);
            sw.Stop();

            var updateTime = $"FW update took {sw.ElapsedMilliseconds / 1000.0}s";

            if (result)
            {
                _logger.LogDebug(functionName + ": Device is restarting (" + updateTime + ")");
                // The parent's communicator is dropped once the device has accepted the shutdown.
                _rallaRenCommunicator.RemoveCommunicator(dev);

                // If the device was initially off, the device will remain off (no one will bring it alive again, including WMT)
                if (powerOn)
                {
                    // Restarted so the log shows only the time the device took to come back
                    // online.
                    sw.Restart();

                    using (var shortCTS = NewCancellationToken(_options.ProgrammingFWTimeoutInSec * 1000))
                    {
                        var onlineResult = await _deviceStateService.WaitUntilOnline(dev, shortCTS.Token, isConnectedVZ);

                        sw.Stop();

                        var waitTime = $"{sw.ElapsedMilliseconds / 1000.0}s";

                        if (onlineResult)
                        {
                            _logger.LogDebug(functionName + ": Device restarted after " + waitTime);

                            // The power query and the power-on command use the online wait's
                            // token, so they share whatever remains of that deadline.
                            powerResult = await _cmds.GetVZPower(shortCTS.Token, dev, true);

                            if (powerResult.CommResult != CommResults.OK)
                            {
                                _logger.LogWarning($"{functionName}: Failed to get power state after restart ({powerResult.CommResult}) -> Power state will not be restored");
                                // Returns success even though power was not restored, because
                                // result reflects the shutdown transition.
                                return GetResponse(result, targetDevice);
                            }
                            else if (powerResult.Value == VZPower.Off)
                            {
                                // Power is switched on only if the device came back off; if it
                                // came back on, nothing is sent.
                                var powerResult2 = await _cmds.SetVZPower(shortCTS.Token, dev, VZPowerParam.On, true);

                                if (powerResult2 != CommResults.OK)
                                {
                                    _logger.LogWarning($"{functionName}: Failed to restore power state after restart ({powerResult2})");
                                    return GetResponse(result, targetDevice);
                                }
                                else
                                    _logger.LogDebug(functionName + ": Power state restored after restart");
                            }
                            // Fixes a stale connection issue
                            if (isConnectedVZ)
                            {
                                // For a connected VZ, the target's communicator is dropped as well
                                // as the parent's.
                                _rallaRenCommunicator.RemoveCommunicator(targetDevice);
                            }

                        }
                        else
                        {
                            _logger.LogError(functionName + ": Device restart timed out after " + waitTime + " -> Power state will not be restored");
                        }
                    }
                }
            }
            else
                _logger.LogError(functionName + ": Device did not initiate restart (" + updateTime + ")");


            #endregion

            // A device that was off before the update is not waited for, and success rests on the
            // shutdown transition alone.
            return GetResponse(result, targetDevice);
        }
        catch (Exception exc)
        {
            // Requests Evaluate and then Cancel through CancelFwUpdate. If result is already true,
            // for example when the online wait throws, the finally block then requests one more
            // transition after these two.
            _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev, progress: 0);

            _logger.LogError(exc, functionName + ": Unexpected exception occurred");

            return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, "Unexpected error occurred");
        }
        finally
        {
            // Final cleanup
            if (result)
            {
                // Fallback ... and now?

                if (powerOn)
                    _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev, progress: 0);
                else
                {
                    // Runs only in the finally block, when the shutdown transition succeeded and
                    // power was off before the update. A connected VZ gets Disconnected and any
                    // other device gets Shutdown; when power was on, Evaluate is requested
                    // instead.
                    var stateTrigger = isConnectedVZ ? Trigger.Disconnected : Trigger.Shutdown;

                    _deviceStateService.RequestStateTransition(stateTrigger, dev, progress: 0);
                }
            }

        }
    }

    #endregion

    #region VZ

    /// <summary>
    /// Executes a whole Firmware-Update on the given VZ1 device.
    /// </summary>
    /// <param name="payload">Device version to be updated</param>
    /// <param name="dev">The device, the payload needs to be applied to (can be VZ1-PP or PP device)</param>
    /// <param name="parentDevice">The main device of the given VZ (to manage device-state database updates) => can be VZ1-PP or PP device</param>
    /// <returns></returns>
    private async Task<ProcessorResult> ExecuteVZFWUpdate(FirmwareActionPayloadDto payload, BaseDevice dev, BaseDevice parentDevice = null)
    {
        // Commands go to dev. Upload and programming state transitions, the shutdown request, the
        // online wait and the power restore go to stateUpdateDevice. Failures at file lookup and
        // power query cancel dev, and a failed download cancels stateUpdateDevice.
        var stateUpdateDevice = parentDevice ?? dev;
        var functionName = $"/S={dev.SerialNumber} {nameof(ExecuteVZFWUpdate)}({(parentDevice ?? dev).Address}, {(payload.ConnectedDevice != null)}, {payload.FirmwareVersion.Version})";
        var result = false;
        var powerOn = false;

        var isConnectedVZ = payload.ConnectedDevice != null;

        // Depending on the device, it will enter into a different dispatch-state after the FWUpdate
        Trigger restartTrigger = isConnectedVZ ? Trigger.Disconnected : Trigger.Shutdown;

        _logger.LogDebug(functionName + ": Starting FW update...");

        try
        {
            var sw = Stopwatch.StartNew();
            if (TryGetFWFileFromVersion(dev, payload.FirmwareVersion, out var file))
                _logger.LogInformation($"{functionName}: Resolved FW-File '{file.FileName}' from VersionNumber {payload.FirmwareVersion.Version} and FWType {dev.DeviceType.FWType}");
            else
            {
                _logger.LogError($"{functionName}: Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version} and FWType {dev.DeviceType.FWType})");
                return CancelFwUpdate(dev, ApiResponseCode.FWNotFound, $"Failed to find FW-file, matching VersionNumber {payload.FirmwareVersion.Version}");
            }

            #region Query device power state
            CommandResult<VZPower> powerResult;
            // Read from dev before any upload; a failed read aborts before anything is sent.
            using (var shortCTS = NewCancellationToken())
                powerResult = await _cmds.GetVZPower(shortCTS.Token, dev, true);

            if (powerResult.CommResult != CommResults.OK)
            {
                _logger.LogError($"{functionName}: Failed to get power state ({powerResult.CommResult})");
                return CancelFwUpdate(dev, ApiResponseCode.ActionFailed, $"Failed to get power state");
            }

            powerOn = powerResult.Value == VZPower.On;
            #endregion

            // Upload and erase happen inside DownloadFWOnVZ. result is reassigned by the shutdown
            // request below, so the finally block sees the shutdown outcome unless something
            // throws in between.
            result = await DownloadFWOnVZ(dev, stateUpdateDevice, file);

            if (!result)
            {
                // This return still passes through the finally block with result false, which logs
                // the failure and, for a connected VZ, drops dev's communicator.
                return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.ActionFailed, $"Download failed");
            }


            // The shutdown wait is bounded by the programming timeout, for example 300000 ms for a
            // configured 300.
            using (var shortCTS = NewCancellationToken(_options.ProgrammingFWTimeoutInSec * 1000))
                result = await _deviceStateService.RequestShutdownStateTransition(stateUpdateDevice, shortCTS.Token, isConnectedVZ);

            sw.Stop();

            var updateTime = $"FW update took {sw.ElapsedMilliseconds / 1000.0}s";

            if (result)
            {
                _logger.LogDebug($"{functionName}: Device is restarting ({updateTime})");
                // The state device's communicator is dropped once the device has accepted the
                // shutdown.
                _rallaRenCommunicator.RemoveCommunicator(stateUpdateDevice);

                // If the device was initially off, the device will remain off (no one will bring it alive again, including WMT)
                if (powerOn)
                {
                    // Restarted so the log shows only the time the device took to come back
                    // online.
                    sw.Restart();

                    using (var shortCTS = NewCancellationToken(_options.ProgrammingFWTimeoutInSec * 1000))
                    {
                        var onlineResult = await _deviceStateService.WaitUntilOnline(stateUpdateDevice, shortCTS.Token, isConnectedVZ);

                        sw.Stop();

                        var waitTime = $"{sw.ElapsedMilliseconds / 1000.0}s";

                        if (onlineResult)
                        {
                            _logger.LogDebug($"{functionName}: Device restarted after {waitTime}");

                            // We'll keep changes introduced in 55074: Fix VZ FW-update stalled at 92% if device is switched off in the meantime
                            powerResult = await _cmds.GetVZPower(shortCTS.Token, stateUpdateDevice, true);

                            if (powerResult.CommResult != CommResults.OK)
                            {
                                _logger.LogWarning($"{functionName}: Failed to get power state after restart ({powerResult.CommResult}) -> Power state will not be restored");
                                // Returns success without restoring power, because result reflects
                                // the accepted shutdown.
                                return GetResponse(result, dev);
                            }

                            if (powerResult.Value == VZPower.Off)
                            {
                                // Power is switched on only if the device came back off.
                                var powerResult2 = await _cmds.SetVZPower(shortCTS.Token, stateUpdateDevice, VZPowerParam.On, true);

                                if (powerResult2 != CommResults.OK)
                                {
                                    _logger.LogWarning($"{functionName}: Failed to restore power state after restart ({powerResult2})");
                                    return GetResponse(result, dev);
                                }

                                _logger.LogDebug($"{functionName}: Power state restored after restart");
                            }

                            // For a connected VZ, dev's communicator is dropped as well as the
                            // state device's.
                            if (isConnectedVZ)
                                _rallaRenCommunicator.RemoveCommunicator(dev);
                        }
                        else
                        {
                            _logger.LogError($"{functionName}: Device restart timed out after {waitTime} -> Power state will not be restored");
                        }
                    }
                }
            }
            else
            {
                _logger.LogError($"{functionName}: Device did not initiate restart ({updateTime})");
            }

            // The outcome is the shutdown transition; a failed online wait only logs an error and
            // does not change it.
            return GetResponse(result, dev);
        }
        catch (Exception exc)
        {
            // If result is true when the exception is thrown, for example after a successful
            // download or shutdown, the finally block requests Evaluate or restartTrigger after
            // this Cancel transition.
            _logger.LogError(exc, $"{functionName}: Unexpected exception occurred");

            return CancelFwUpdate(stateUpdateDevice, ApiResponseCode.ActionFailed, "Unexpected error occurred");
        }
        finally
        {
            // Final cleanup
            if (result)
            {
                // Fallback ... and now?

                if (powerOn)
                    _deviceStateService.RequestStateTransition(Trigger.Evaluate, stateUpdateDevice, progress: 0);
                else
                {
                    // After an accepted shutdown of a device that was off before the update, the
                    // state device gets restartTrigger: Disconnected for a connected VZ, Shutdown
                    // otherwise.
                    _deviceStateService.RequestStateTransition(restartTrigger, stateUpdateDevice, progress: 0);
                }
            }
            else
            {
                // Reached whenever result is false, including early returns such as a missing file
                // or a failed power query.
                _logger.LogWarning($"{functionName}: Firmware-update failed");
                if (isConnectedVZ)
                    _rallaRenCommunicator.RemoveCommunicator(dev);
            }
        }
    }

    /// <summary>
    /// Manages Firmware download and programming on a VZ1-PP device.
    /// </summary>
    /// <param name="dev"></param>
    /// <param name="file"></param>
    /// <returns></returns>
    private async Task<bool> DownloadFWOnVZ(BaseDevice dev, BaseDevice stateUpdateDevice, FWFile file)
    {
        // Streams the file to a VZ1 device with the same chunk scheme as the other flows, without
        // the shared semaphore. After the upload stop command is accepted, it hands over to
        // InstallFWOnVZ and returns that result. Commands go to dev, and progress goes to
        // stateUpdateDevice.
        var functionName = $"/S={dev.SerialNumber} {nameof(DownloadFWOnVZ)}({dev.Address}, {dev.IsConnectedVZ}, {file.FileName})";
        int progress = 0;
        CommResults result;
        int currentPercentage = 0;

        // The Hub trigger is chosen from dev.IsConnectedVZ, not from the payload check that
        // ExecuteVZFWUpdate uses.
        var uploadingTrigger = dev.IsConnectedVZ ? Trigger.UploadingHubFW : Trigger.UploadingFW;

        _deviceStateService.RequestStateTransition(uploadingTrigger, stateUpdateDevice, progress: 0);

        var sw = Stopwatch.StartNew();
        using (var fwFileStream = File.Open(Path.Combine(file.Path, file.FileName), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var fwFileLength = (int) fwFileStream.Length;

            _logger.LogDebug($"{functionName}: Starting FW file upload ({fwFileLength} bytes)...");

            using (var shortCTS = NewCancellationToken())
                result = await _cmds.SetVZFWUploadDataStart(shortCTS.Token, dev, (uint) fwFileLength);
            if (result != CommResults.OK)
            {
                _logger.LogError($"{functionName}: Failed to send 'Start FW Upload' command ({result})");
                return false;
            }

            var actFilePosition = 0;
            var dataBlock = new byte[65535]; // 64KB max data-block size
            var readBytes = 0;
            // Example: a 100000-byte file gives a divisor of 0.001; the first chunk of 65535 bytes
            // reports 65%, and the second of 34465 bytes reports 100%.
            var divisor = 100.0 / fwFileLength;

            #region FW-Upload (M1)
            while (actFilePosition != fwFileLength)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                //Upload data
                readBytes = fwFileStream.Read(dataBlock);

                // Shrinks the buffer for the last partial chunk so only file bytes are sent.
                if (readBytes < dataBlock.Length)
                {
                    Array.Resize(ref dataBlock, readBytes);
                }

                using (var shortCTS = NewCancellationToken())
                    result = await _cmds.SetVZFWUploadData(shortCTS.Token, dev, dataBlock);

                if (result != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to send 'FW Upload Data' command ({result})");
                    return false;
                }

                actFilePosition += readBytes;

                currentPercentage = (int) Math.Floor(actFilePosition * divisor);
                if (currentPercentage > progress)
                {
                    progress = currentPercentage;
                    _deviceStateService.RequestStateTransition(uploadingTrigger, stateUpdateDevice, progress: progress);
                }
            }
            #endregion
        }

        // Sent after the file stream is closed; a failure here skips installation and returns
        // false.
        using (var shortCTS = NewCancellationToken())
            result = await _cmds.SetVZFWUploadDataStop(shortCTS.Token, dev);

        if (result != CommResults.OK)
        {
            _logger.LogError($"{functionName}: Failed to send 'Stop FW Upload' command ({result})");
            return false;
        }

        sw.Stop();

        _logger.LogDebug($"{functionName}: Finished FW file upload in {sw.ElapsedMilliseconds / 1000.0}s");

        // Installation starts only after every chunk and the stop command were accepted.
        var succeeded = await InstallFWOnVZ(dev, stateUpdateDevice, file);

        return succeeded;
    }

    /// <summary>
    /// Manages FW-Programming on VZ1-PP device.
    /// </summary>
    /// <param name="dev"></param>
    /// <returns></returns>
    private async Task<bool> InstallFWOnVZ(BaseDevice dev, BaseDevice stateUpdateDevice, FWFile file)
    {
        // Sends a downgrade command when needed, then an erase command, then polls the erase
        // status every 500 ms until it reaches 100% or ProgrammingFWTimeoutInSec passes. The
        // reported value is treated as the percentage still to go, so the method returns true only
        // when the device reports 0 in time.
        var functionName = $"/S={dev.SerialNumber} {nameof(InstallFWOnVZ)}({dev.Address}, {dev.IsConnectedVZ}, {file.FileName})";
        int progress = 0;
        CommResults result;
        int currentPercentage = 0;

        _logger.LogDebug($"{functionName}: Start programming FW...");

        var programmingTrigger = dev.IsConnectedVZ ? Trigger.ProgrammingHub : Trigger.ProgrammingFW;

        _deviceStateService.RequestStateTransition(programmingTrigger, stateUpdateDevice, progress: progress);

        var sw = Stopwatch.StartNew();

        using (var shortCTS = NewCancellationToken())
        {
            // The downgrade command is sent only when the file's version sorts below the device's
            // current FWVersion under CompareTo; an equal or higher version skips it. It shares
            // one token with the erase command.
            if (file.Version.CompareTo(dev.FWVersion) < 0)
            {
                result = await _cmds.SetVZFWDowngrade(shortCTS.Token, dev);
                if (result != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to send 'FW Downgrade' command ({result})");
                    return false;
                }
            }

            result = await _cmds.SetVZFWUploadEraseFlash(shortCTS.Token, dev);
            if (result != CommResults.OK)
            {
                _logger.LogError($"{functionName}: Failed to send 'FW Erase Flash' command ({result})");
                return false;
            }
        }

        // The erase wait uses the programming timeout, for example 300000 ms for a configured 300.
        var eraseTimeout = _options.ProgrammingFWTimeoutInSec * 1000;

        var swEraseOldFW = Stopwatch.StartNew();

        while (progress < 100 && swEraseOldFW.ElapsedMilliseconds < eraseTimeout)
        {
            _cancellationToken.ThrowIfCancellationRequested();

            CommandResult<uint> result2;
            using (var shortCTS = NewCancellationToken())
            {
                result2 = await _cmds.GetVZFWUploadEraseFlash(shortCTS.Token, dev);

                if (result2.CommResult != CommResults.OK)
                {
                    _logger.LogError($"{functionName}: Failed to send 'FW Erase Flash Done' command ({result2.CommResult})");
                    return false;
                }

                // Converts the remaining value to a percentage done, so a reply of 37 gives 63%. A
                // value above 100 gives a negative percentage, which never raises progress.
                currentPercentage = 100 - (int) result2.Value;

            }

            // Progress only increases, so a repeated or larger remaining value causes no
            // transition.
            if (currentPercentage > progress)
            {
                progress = currentPercentage;
                _deviceStateService.RequestStateTransition(programmingTrigger, stateUpdateDevice, progress: progress);
            }

            await Task.Delay(500);
        }

        // Checked after the loop so a cancellation during the last delay throws instead of
        // returning a result.
        _cancellationToken.ThrowIfCancellationRequested();

        swEraseOldFW.Stop();

        sw.Stop();

        // A timeout leaves progress below 100 and returns false, and the caller then cancels the
        // update.
        if (progress != 100)
        {
            _logger.LogError($"{functionName}: Erasing old FW timed out after {_options.ProgrammingFWTimeoutInSec}s");
            return false;
        }

        _logger.LogDebug($"{functionName}: Finished programming FW in {sw.ElapsedMilliseconds / 1000.0}s");

        return true;
    }
    #endregion
}
