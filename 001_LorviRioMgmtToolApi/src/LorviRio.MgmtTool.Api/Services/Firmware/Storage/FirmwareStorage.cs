/*
 * Stores firmware files under the configured local directory and rebuilds the in-memory caches
 * from what is on disk. Commit moves a downloaded temporary file to the path FirmwareFileNames
 * derives from its parsed metadata and writes that location back into the FWFile.
 * ScanLocalFirmwareFiles reads the top level of the local directory and of its raucb subdirectory
 * and parses each file through the metadata provider. It adds raucb bundles to the raucb cache and
 * other files to the wgz cache keyed by FWType. Delete works on the disk alone.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Cache;
using LorviRio.MgmtTool.Api.Services.Firmware.Common;
using LorviRio.MgmtTool.Api.Services.Firmware.Metadata;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Storage
{
    /// <summary>
    /// Keeps the firmware files in FirmwareManagement:LocalDirectory (see <see cref="FirmwareFileNames"/>)
    /// </summary>
    public class FirmwareStorage : IFirmwareStorage
    {
        private readonly IFirmwareMetadataProvider _metadata;
        private readonly WgzCache _wgzCache;
        private readonly RaucbCache _raucbCache;
        private readonly IOptionsMonitor<FirmwareManagementConfig> _config;
        private readonly ILogger<FirmwareStorage> _logger;

        public FirmwareStorage(IFirmwareMetadataProvider metadata, WgzCache wgzCache, RaucbCache raucbCache,
            IOptionsMonitor<FirmwareManagementConfig> config, ILogger<FirmwareStorage> logger)
        {
            _metadata = metadata;
            _wgzCache = wgzCache;
            _raucbCache = raucbCache;
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Read from the options monitor on each use, so a changed LocalDirectory applies to the
        /// next call without a restart.
        /// </summary>
        private string LocalDirectory => _config.CurrentValue.LocalDirectory;

        /// <summary>
        /// Moves a parsed file to its place and sets its Path and FileName; returns its path relative to the local directory
        /// </summary>
        public string Commit(FWFile parsed, string tempPath, string origFileName)
        {
            var target = FirmwareFileNames.GetTargetPath(LocalDirectory, parsed, origFileName);
            // The target may lie in a subdirectory, such as the raucb one, and is created here
            // because the move would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            _logger.LogInformation("Store FW file <{origFileName}> as <{target}>", origFileName, target);
            // Overwrites any file already at the target, so committing the same target name twice
            // keeps only the latest file.
            File.Move(tempPath, target, true);

            // Set only after the move succeeded; if the move throws, parsed keeps its old Path and
            // FileName.
            parsed.Path = Path.GetDirectoryName(target);
            parsed.FileName = Path.GetFileName(target);
            // For a local directory "/fw" and a target "/fw/a.wgz" the result is "a.wgz".
            return Path.GetRelativePath(LocalDirectory, target);
        }

        /// <summary>
        /// Fills the caches with the files found on disk; removes temporary files of cancelled downloads
        /// </summary>
        public Task ScanLocalFirmwareFiles(CancellationToken ct = default)
        {
            // Only these two directories are scanned, and only their top level; files in other
            // subdirectories are ignored.
            foreach (var directory in new[] { LocalDirectory, Path.Combine(LocalDirectory, FirmwareFileNames.RAUCB_DIRECTORY) })
            {
                // Creates a missing directory, so GetFiles does not throw on a fresh install.
                Directory.CreateDirectory(directory);
                foreach (var file in Directory.GetFiles(directory))
                {
                    // Outside the try, so cancellation ends the whole scan instead of being logged
                    // as an invalid file.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Checked before parsing, so leftover partial downloads are removed rather
                        // than reported as invalid firmware.
                        if (file.EndsWith(".tmp"))
                        {
                            _logger.LogInformation("Delete temp. file <{file}> as its download seems to have been cancelled", file);
                            File.Delete(file);
                            continue;
                        }

                        // A file that cannot be parsed throws; the catch below logs it and the
                        // scan goes on with the next file.
                        var fwFile = _metadata.Parse(file);
                        if (fwFile.IsRaucb)
                            _raucbCache.Add(fwFile);
                        else
                            _wgzCache.Add(fwFile.FWType, fwFile);
                        _logger.LogDebug("Found FW file <{file}>, FWType {fwType}, version {version}", file, fwFile.FWType, fwFile.Version);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, "File <{file}> is not a valid FW file -> skipped", file);
                    }
                }
            }
            // All work is done synchronously; the returned task is already complete.
            return Task.CompletedTask;
        }

        public void Delete(FWFile file)
        {
            _logger.LogInformation("Delete FW file <{file}>", file.FullPath);
            // Only the file on disk is removed; neither cache is changed here. With a null
            // FullPath the call only logs.
            if (file.FullPath != null)
                File.Delete(file.FullPath);
        }
    }
}
