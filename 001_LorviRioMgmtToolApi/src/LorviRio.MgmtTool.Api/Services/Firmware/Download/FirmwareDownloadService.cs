/*
 * Finds firmware that the registered devices could use but that is not stored yet, and downloads
 * it one file after another. The wgz path reduces the metadata to the newest version of each
 * FWType that some device has. The raucb path takes every bundle whose compatible list names a
 * device model and whose verity hash is not cached. Both paths go through DownloadAsync, which
 * claims the file at the coordinator, downloads it into a temporary file and hands it to
 * IFWFileService.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Cache;
using LorviRio.MgmtTool.Api.Services.Firmware.Common;
using LorviRio.MgmtTool.Api.Services.Firmware.Metadata;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Download
{
    /// <summary>
    /// With FirmwareManagement:AutoDownload, downloads the newest firmware offered online that the registered devices need
    /// and is not stored yet: per FWType the newest wgz file, per model the raucb bundles of the FPMgmt API
    /// </summary>
    public class FirmwareDownloadService : IWgzDownloadService, IRaucbDownloadService
    {
        private readonly IFirmwareMetadataProvider _metadata;
        private readonly WgzCache _wgzCache;
        private readonly RaucbCache _raucbCache;
        private readonly IDownloadCoordinator _coord;
        private readonly ICommunicationFactory _communicationFactory;
        private readonly IServiceProvider _serviceProvider;
        private readonly IOptionsMonitor<FirmwareManagementConfig> _config;
        private readonly ILogger<FirmwareDownloadService> _logger;
        private readonly ILogger<FWDownloadTask> _taskLogger;

        public FirmwareDownloadService(IFirmwareMetadataProvider metadata, WgzCache wgzCache, RaucbCache raucbCache,
            IDownloadCoordinator coord, ICommunicationFactory communicationFactory, IServiceProvider serviceProvider,
            IOptionsMonitor<FirmwareManagementConfig> config, ILogger<FirmwareDownloadService> logger, ILogger<FWDownloadTask> taskLogger)
        {
            _metadata = metadata;
            _wgzCache = wgzCache;
            _raucbCache = raucbCache;
            _coord = coord;
            _communicationFactory = communicationFactory;
            _serviceProvider = serviceProvider;
            _config = config;
            _logger = logger;
            _taskLogger = taskLogger;
        }

        // resolved when used: the device service depends on the firmware file service, which depends on this one
        private IDeviceService DeviceService => _serviceProvider.GetRequiredService<IDeviceService>();

        async Task IWgzDownloadService.DownloadMissingAsync(CancellationToken ct)
        {
            // The setting is read on every call, so a change to AutoDownload takes effect on the
            // next run.
            if (!_config.CurrentValue.AutoDownload)
                return;

            // Devices without a DeviceType are left out because they have no FWType.
            var fwTypes = DeviceService.GetAll().Where(x => x.DeviceType != null).Select(x => x.DeviceType.FWType).ToHashSet();
            // Example: devices use FWType 1 and 3, and the metadata lists 1.47a and 1.48a for type
            // 1. 1.48a is chosen, and it is skipped only if a file with version "1.48a" is already
            // cached for type 1, compared case-insensitively. A type with no metadata yields
            // nothing.
            var missing = _metadata.MetaStoreWGZ
                .Where(x => fwTypes.Contains(x.FWType))
                .GroupBy(x => x.FWType)
                .Select(g => g.OrderByDescending(x => x.Version, FirmwareVersionComparer.Instance).First())
                .Where(x => !_wgzCache.GetByFwType(x.FWType).Any(f => string.Equals(f.Version, x.Version?.Original, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            foreach (var file in missing)
                await DownloadAsync(file, file.FileName, ct);
        }

        async Task IRaucbDownloadService.DownloadMissingAsync(CancellationToken ct)
        {
            if (!_config.CurrentValue.AutoDownload)
                return;

            // Null models are dropped, and the rest are lowercased before matching against the
            // compatible names.
            var models = DeviceService.GetModels().Where(x => x != null).Select(x => x.ToLowerInvariant()).ToHashSet();
            var known = _raucbCache.All.Select(x => x.CmsInfo.VerityHash).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Unlike the wgz path, every missing bundle of a model is downloaded, not only the
            // newest.
            var missing = _metadata.MetaStoreRAUCB.Where(x => x.Compatibles.Any(models.Contains) && !known.Contains(x.VerityHash ?? "")).ToList();

            // The file name is the last segment of the url path, so a query string is not part of
            // it.
            foreach (var file in missing)
                await DownloadAsync(file, Path.GetFileName(new Uri(file.DownloadUrl).AbsolutePath), ct);
        }

        private async Task DownloadAsync(FWFileMeta file, string fileName, CancellationToken ct)
        {
            var key = new DownloadKey(file);
            // False means the same file is already downloading. Returning before the try also
            // skips the finally, which would otherwise release the other download's key.
            if (!await _coord.TryStartDownload(key, ct))
            {
                _logger.LogInformation("Download <{key}> has previously been started -> skip!", key);
                return;
            }

            var tempPath = FirmwareFileNames.GetTempPath(_config.CurrentValue.LocalDirectory, file.IsRaucb, fileName);
            try
            {
                _logger.LogInformation("Downloading FW file <{url}> to <{tempPath}> ...", file.DownloadUrl, tempPath);
                if (await new FWDownloadTask(tempPath, file.DownloadUrl, _taskLogger).Start(_communicationFactory))
                {
                    // Only a complete download is handed on. A failed one returns false and falls
                    // through to the cleanup.
                    var fwFile = _serviceProvider.GetRequiredService<IFWFileService>().AddNewFWFile(tempPath, fileName);
                    _logger.LogInformation("Downloading FW file <{url}> finished: <{file}>", file.DownloadUrl, fwFile.FullPath);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so one failing file does not stop the loop over
                // the remaining files.
                _logger.LogError(e, "Downloading FW file <{url}> failed", file.DownloadUrl);
            }
            finally
            {
                // Removes any temp file left behind and releases the key in every case, so a later
                // run can try the file again.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                await _coord.DownloadCompleted(key, ct);
            }
        }
    }
}
