/*
 * Keeps an in-memory catalogue of firmware files of two kinds: wgz files, grouped per FWType in
 * _cache, and raucb images, keyed by verity hash in _raucbCache. Both caches are rebuilt from the
 * local directory and from online sources. A refresh is started by Init, or by Trigger once the
 * sync interval has passed. It downloads the config XML, fetches version infos and reads device
 * types in parallel, then scans and tidies the local folders, merges everything into the caches
 * and may start background downloads. Downloads, uploads and removals share the same path-building
 * and file-move helpers, and _currentlyDownloading holds one entry per download key so that
 * concurrent callers wait instead of downloading twice. Version changes are pushed in batches
 * through _recentVersionSubject to named subscribers.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Parsers;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.FPMgmt;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using System.Reactive.Linq;
using LorviRio.MgmtTool.Api.Extensions;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Firmware
{
    /// <summary>
    /// Trigger checks the configured interval itself, so it can be called more often than refreshes
    /// are wanted. The public IFWFileService methods only read or adjust the caches that the
    /// refresh maintains.
    /// </summary>
    public class FWFileServiceObsolete : MtBaseService, IFWFileService, ITriggeredService
    {
        /// <summary>
        /// Canonical wgz names such as "007_ctrl_V1.23a". Group 1 is the three-digit prefix, read
        /// as the FWType. Group 2 is the name part that is kept when a file is renamed. Group 3 is
        /// the version, which must end the name.
        /// </summary>
        private const string FW_FILE_PATTERN = @"([0-9]{3})_(.*)_(V\d\.\d\d[a-zA-Z])$";
        /// <summary>
        /// Raucb names must end in '#' followed by 64 digits or lowercase letters. GetFilePaths
        /// builds raucb targets by appending "#" and UniqueKey, and ReorgDirectory re-parses and
        /// renames any name in the raucb folder that lacks this ending.
        /// </summary>
        private const string RAUCB_FILE_PATTERN = @"^(.*)(#[0-9a-z]{64})$";

        /// <summary>
        /// Holds wgz files per FWType. Each wrapper holds the most recent online file plus the
        /// versions present on disk. Entries are created only in UpdateCache, so a FWType without
        /// both a device type and an online config entry has no entry here.
        /// </summary>
        private readonly ConcurrentDictionary<int, FWFileCacheWrapper> _cache = new();
        /// <summary>
        /// Raucb images keyed by CmsInfo.VerityHash, so two files with the same hash are never both
        /// cached. During a scan, UpdateRaucbCache deletes the second file from disk.
        /// </summary>
        private readonly ConcurrentDictionary<string, FWFile> _raucbCache = new();
        private readonly IOptionsMonitor<FirmwareManagementConfig> _optionsMonitor;
        /// <summary>
        /// Running downloads, keyed by the URL for raucb files and by FWType/FWGroup/Version for
        /// wgz files. Entries are added under a lock on the dictionary itself. UnlockDownloading
        /// removes them again and wakes whoever waits on them.
        /// </summary>
        private readonly Dictionary<FWKey, FWDownloadTask> _currentlyDownloading = new();

        /// <summary>
        /// Latest version infos from the management API, or from the saved local JSON when the
        /// fetch fails. The list is replaced as a whole on each refresh and is empty after both
        /// sources fail. Raucb actuality checks and raucb auto-downloads read it.
        /// </summary>
        protected List<ApiFirmwareInfo> _fwInfos = new List<ApiFirmwareInfo>();

        private readonly FWFileWgzParser _fwFileBinaryParser;
        private readonly FWFileRaucParser _fwFileRaucParser;

        /// <summary>
        /// Emits each batch of version changes. Subscriptions are added and removed by name through
        /// SubscribeRecentVersionChanges and UnsubscribeRecentVersionChanges.
        /// </summary>
        private readonly Subject<IEnumerable<VersionChangedModel>> _recentVersionSubject;

        /// <summary>
        /// store the registered subscribers of this service
        /// </summary>
        private readonly Dictionary<string, IDisposable> _subscribers;

        private readonly IDeviceTypeService _deviceTypeService;
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// UTC time of the last finished refresh. It is DateTime.MaxValue while a refresh runs,
        /// which Trigger reads as busy. It starts at DateTime.MinValue, so a Trigger before any
        /// refresh starts one at once.
        /// </summary>
        private DateTime _lastFWSync;
        private readonly FWConfigXmlParser _xmlParser;
        private readonly ICommunicationFactory _communicationFactory;
        /// <summary>
        /// Read and written only under _lockObjForRefresh. Init or Trigger sets it before starting
        /// a refresh, and RefreshFirmwareCache clears it in its finally block.
        /// </summary>
        private bool _isCurrentlyRefreshing;
        /// <summary>
        /// Base URL taken from the parsed config XML; DownloadRecentFWAsync prepends it to the
        /// online file name. It stays null until a refresh has read a config successfully.
        /// </summary>
        private string _baseUrl;
        private readonly object _lockObjForRefresh = new();

        public FWFileServiceObsolete(
            ILogger<FWFileServiceObsolete> logger,
            IOptionsMonitor<FirmwareManagementConfig> optionsMonitor,
            IServiceScopeFactory scopeFactory,
            FWFileWgzParser fwFileBinaryParser,
            FWFileRaucParser raucParser,
            IDeviceTypeService deviceTypeService,
            FWConfigXmlParser xmlParser,
            ICommunicationFactory communicationFactory
            )
            : base(logger)

        {
            _optionsMonitor = optionsMonitor;
            _scopeFactory = scopeFactory;
            _fwFileBinaryParser = fwFileBinaryParser;
            _fwFileRaucParser = raucParser;
            _deviceTypeService = deviceTypeService;
            _xmlParser = xmlParser;
            _communicationFactory = communicationFactory;
            _recentVersionSubject = new Subject<IEnumerable<VersionChangedModel>>();
            _subscribers = new Dictionary<string, IDisposable>();
        }

        /// <summary>
        /// The flag is set before the first refresh starts, so a Trigger that arrives meanwhile
        /// skips its cycle instead of starting a second refresh. Init awaits the refresh; Trigger
        /// does not.
        /// </summary>
        public async Task Init()
        {
            lock (_lockObjForRefresh)
            {
                _isCurrentlyRefreshing = true;
            }
            await RefreshFirmwareCache();
        }
        public void Trigger()
        {
            // Example: with SyncFWFilesFrequencyInMin = 15 and the last sync finished at 10:00
            // UTC, the first Trigger after 10:15 starts a refresh.
            var diff = TimeSpan.FromMinutes(_optionsMonitor.CurrentValue.SyncFWFilesFrequencyInMin);
            // The MaxValue test must come first. While a refresh runs, _lastFWSync is MaxValue,
            // and adding the interval to it would throw ArgumentOutOfRangeException; short-circuit
            // evaluation avoids that addition.
            if (_lastFWSync < DateTime.MaxValue && _lastFWSync + diff < DateTime.UtcNow)
            {
                _logger.LogDebug(@$"Last FW sync ({_lastFWSync}) has expired -> Start sync again!");
                // Testing and setting the flag under one lock keeps two overlapping Triggers from
                // both starting a refresh.
                lock (_lockObjForRefresh)
                {
                    if (_isCurrentlyRefreshing)
                    {
                        _logger.LogInformation("Currently refreshing. Skip this cycle");
                        return;
                    }
                    _isCurrentlyRefreshing = true;
                }

                // The refresh runs fire-and-forget. RefreshFirmwareCache catches its own
                // exceptions and always resets the flag, so later cycles are not blocked.
                _ = RefreshFirmwareCache();
            }
        }

        /// <inheritdoc />
        public List<FWFile> GetVersions(int fwType)
        {
            // An FWType that is not cached gives an empty list, rather than the
            // KeyNotFoundException the private GetAvailableVersions would raise for it.
            if (!_cache.TryGetValue(fwType, out var type))
            {
                return new List<FWFile>();
            }
            // Passing true recomputes VersionActuality on each returned file. These are the cached
            // objects, so the call also updates the cache.
            return GetAvailableVersions(type.FWType, true);
        }
        /// <inheritdoc />
        public List<FWFile> GetVersions([NotNull] string model)
        {
            // Matching is exact against the lowercased model, so a Models list holding upper-case
            // entries would never match here.
            var lowerModel = model.ToLowerInvariant();
            return _raucbCache.Values.Where(x => x.Models.Contains(lowerModel)).ToList();
        }

        /// <inheritdoc />
        public VersionActuality GetVersionActuality([NotNull] FirmwareVersion currentVersion, [NotNull] FirmwareVersion latestVersion)
        {
            return FirmwareVersionComparer.CompareActuality(currentVersion, latestVersion);
        }

        /// <inheritdoc />
        public VersionActuality GetVersionActuality([NotNull] string currentVersion, [NotNull] string latestVersion)
        {
            // If either version is missing, the result is Unknown and no comparison is made.
            if (string.IsNullOrEmpty(currentVersion) || string.IsNullOrEmpty(latestVersion))
            {
                return VersionActuality.Unknown;
            }

            // Versions are compared as text after trimming and lowercasing, never as numbers.
            var current = currentVersion.Trim().ToLower();
            var latest = latestVersion.Trim().ToLower();

            // If one version is a prefix of the other, the shorter one is padded with 'z' so it
            // sorts after the longer one. For example, "v1.2" vs "v1.2a" becomes "v1.2z" vs
            // "v1.2a", and the plain version comes out greater. Otherwise spaces pad: "1.2" vs
            // "1.10" becomes "1.2 " vs "1.10", and the third characters '2' and '1' decide.
            var isLongerPrefixed = false;
            if (current.Length > latest.Length)
            {
                isLongerPrefixed = current.StartsWith(latest);
            }
            else if (current.Length < latest.Length)
            {
                isLongerPrefixed = latest.StartsWith(current);
            }
            var pad = isLongerPrefixed ? 'z' : ' ';
            var maxLength = Math.Max(current.Length, latest.Length);
            var padded1 = current.PadRight(maxLength, pad);
            var padded2 = latest.PadRight(maxLength, pad);

            // The result of the culture-sensitive string.Compare is cast straight to
            // VersionActuality. The enum's numeric values therefore decide how a negative, zero or
            // positive result is read.
            return (VersionActuality)string.Compare(padded1, padded2);
        }

        /// <inheritdoc />
        public VersionActuality GetVersionActuality(int fwType, string version)
        {
            // Compares against the most recent online version recorded for this FWType, not
            // against the files on disk.
            if (!_cache.TryGetValue(fwType, out var cacheEntry))
            {
                return VersionActuality.Unknown; // Mögliche Rückgabe
            }
            return GetVersionActuality(version, cacheEntry.MostRecentOnline.Version);
        }

        private bool TryGetCurrentVersionInfo(string model, [NotNullWhen(true)]out ApiFirmwareInfo? info)
        {
            // Among the entries whose Compatibles list the model (exact, case-sensitive), takes
            // the one with the fewest compatibles. Example: for model "a", the entries {a} and {a,
            // b, c} both match, and {a} wins.
            info = _fwInfos
                .Where(x => x.Compatibles.Contains(model))
                .OrderBy(x => x.Compatibles.Count) // sort ascending, count should be low because the most specific model is the best
                .FirstOrDefault();
            return info != null;
        }
        /// <inheritdoc />
        public VersionActuality GetVersionActuality([NotNull] string model, [NotNull] string version, [NotNull]string build)
        {
            // Example: "2.1-rc" against a latest "2.1-7" compares only "2.1" with "2.1". They are
            // equal, so the builds decide the result.
            if (!TryGetCurrentVersionInfo(model, out var info))
            {
                return VersionActuality.Unknown; // no specific model information available -> no actuallity information available
            }

            var versionParts = version.Split("-");
            var latestVersionParts = info.Version.Split("-");
            // Only the text before the first '-' takes part here; any suffix after it is ignored
            // at this step.
            var actuality = GetVersionActuality(versionParts[0], latestVersionParts[0]);
            if (actuality != VersionActuality.Equal)
            {
                return actuality;
            }

            // Separators are stripped so that build timestamps compare as digit strings through
            // the same text comparison. For example, "12:30:00" becomes "123000". Only an
            // uppercase 'T' is removed.
            var buildCompare = DateToTimestamp(build);
            var buildLatest = DateToTimestamp(info.Build);
            return GetVersionActuality(buildCompare, buildLatest);
        }

        private static string DateToTimestamp(string input)
        {
            return input
                .Replace(".", "")
                .Replace("T", "")
                .Replace("-", "")
                .Replace(" ", "")
                .Replace("+", "")
                .Replace(":", "");
        }

        /// <inheritdoc />
        public void UnsubscribeRecentVersionChanges(string subscriberName)
        {
            // Unknown names are ignored. Disposing the stored subscription detaches the callback
            // from _recentVersionSubject before the name is freed.
            lock (_subscribers)
            {
                if (!_subscribers.ContainsKey(subscriberName))
                {
                    return;
                }

                _subscribers[subscriberName].Dispose();
                _subscribers.Remove(subscriberName);
            }
        }

        /// <inheritdoc />
        public void SubscribeRecentVersionChanges(string subscriberName, Action<IEnumerable<VersionChangedModel>> callback, Action onCompleted = null)
        {
            // If the name is already registered, the existing subscription stays and the new
            // callback is silently dropped. A caller must unsubscribe before registering under the
            // same name again.
            lock (_subscribers)
            {
                if (_subscribers.ContainsKey(subscriberName))
                {
                    return;
                }

                IDisposable subscriber;
                if (onCompleted == null)
                {
                    subscriber = _recentVersionSubject.Subscribe(callback);
                }
                else
                {
                    subscriber = _recentVersionSubject.Subscribe(callback, onCompleted);
                }
                _subscribers.Add(subscriberName, subscriber);
            }
        }

        /// <inheritdoc />
        public List<FWFile> GetAll()
        {
            // The wgz files get fresh actuality values first. Union then drops any raucb entry
            // that FWFile's equality treats as equal to a wgz entry.
            return GetAvailableVersions(null, true).Union(_raucbCache.Values).ToList();
        }

        private List<FWFile> GetAvailableVersions(int? fwType = null, bool inclFwActuality = false)
        {
            var rs = new List<FWFile>();
            if (fwType != null)
            {
                // The indexer throws KeyNotFoundException for an FWType that is not cached. The
                // only caller that passes a type, GetVersions(int), checks the cache first.
                var entry = _cache[(int)fwType];
                rs.AddRange(entry.GetAvailableVersions().OrderByDescending(x => x.Version));
            }
            else
            {
                // Without a type, each wrapper's files are sorted by version text on their own and
                // appended, so the combined list is not sorted across FWTypes.
                var allCached = _cache.Values.ToList();
                foreach (var cachedFile in allCached)
                {
                    var orderedFiles = cachedFile.GetAvailableVersions().OrderByDescending(x => x.Version);
                    rs.AddRange(orderedFiles);
                }
            }
            if (inclFwActuality)
            {
                // Each file's actuality is recomputed against its FWType's most recent online
                // version and written onto the cached object.
                rs.ForEach(x => x.VersionActuality = GetVersionActuality(x.FWType, x.Version));
            }
            return rs;
        }

        /// <inheritdoc />
        public FWFile? GetByFileName(string fileName)
        {
            // Wgz files are searched first, using IsSameFileName. Raucb files match only on an
            // exact, case-sensitive FileName, and the first match wins.
            var allCached = _cache.Values.ToList();
            foreach (var cachedFile in allCached)
            {
                var availableFiles = cachedFile.GetAvailableVersions();
                foreach (var file in availableFiles)
                {
                    if (file.IsSameFileName(fileName))
                    {
                        return file;
                    }
                }
            }
            return _raucbCache.Values.FirstOrDefault(x => x.FileName.Equals(fileName));
        }

        private FWFile TryRemoveRaucbFile(string fileName)
        {
            // The file is deleted from disk before its cache entry is removed. If Delete throws,
            // the entry stays cached and the exception reaches the caller.
            foreach (var keyValuePair in _raucbCache)
            {
                if (keyValuePair.Value.FileName.Equals(fileName))
                {
                    _logger.LogInformation($"Delete Raucb FW-File <" + keyValuePair.Value.FullPath + ">.");
                    Delete(keyValuePair.Value.FullPath);

                    _raucbCache.Remove(keyValuePair.Key, out var rs);
                    return rs;
                }
            }

            return null;
        }

        /// <inheritdoc />
        public FWFile? RemoveByFileName(string fileName)
        {
            // Raucb files are tried first, and removing one publishes no change event. Removing a
            // wgz file below does publish one.
            var raucbFile = TryRemoveRaucbFile(fileName);
            if (raucbFile != null)
            {
                return raucbFile;
            }

            var allCached = _cache.Values.ToList();
            foreach (var cachedFile in allCached)
            {
                var availableFiles = cachedFile.GetAvailableVersions();
                foreach (var file in availableFiles)
                {
                    if (file.IsSameFileName(fileName))
                    {
                        _logger.LogInformation($"Delete FW-File <" + file.FullPath + ">.");
                        Delete(file.FullPath);

                        // The disk deletion comes first, so a failed delete throws before the
                        // version is taken out of its wrapper.
                        cachedFile.TryDelete(file);
                        PublishFwChange(file);
                        return file;
                    }
                }
            }

            return null;
        }

        private async Task RefreshFirmwareCache()
        {
            try
            {
                // MaxValue marks the refresh as running for Trigger. The finally block replaces it
                // with the finish time, even after an error or an early return.
                _lastFWSync = DateTime.MaxValue;
                _logger.LogDebug("Start RefreshFirmwareCache");

                // download current config.xml
                var taskDownload = DownloadConfigAsync();
                // get additional infos
                var taskDeviceInfos = GetVersionInfosAsync();
                // read database
                var taskDbRead = ReadDeviceTypesAsync();

                // The three steps are independent and run concurrently. GetVersionInfosAsync
                // returns nothing but fills _fwInfos, which the raucb steps read later.
                await Task.WhenAll(taskDownload, taskDbRead, taskDeviceInfos).ConfigureAwait(false);

                // Without a parsed config there is no online version per FWType, so both caches
                // stay untouched. The finally block still records the sync time, so the next
                // attempt waits a full interval.
                if (!taskDownload.Result.Success)
                {
                    _logger.LogError("Error reading XML config file. Skip init!");
                    return;
                }
                _baseUrl = taskDownload.Result.BaseUrl;

                // read local fw files
                var localFiles = InitLocalFWFiles();
                // The wgz scan runs first because its ReorgDirectory can move raucb images from
                // the main folder into the raucb folder, where this scan then finds them.
                var localRaucbFiles = InitLocalRaucbFiles();

                // InitLocalFWFiles computed the local wgz actuality against the cache as it stood
                // before this update, so on the first refresh every such file is Unknown.
                UpdateCache(taskDownload.Result.Files, taskDbRead.Result.ToList(), localFiles);
                UpdateRaucbCache(localRaucbFiles);

                // download not available but necessary files
                await StartFWDownloads().ConfigureAwait(false);

                // Reached before the background download passes started by StartFWDownloads have
                // finished, since those run fire-and-forget.
                _logger.LogDebug($"Having <{_cache.Count}> elements in cache");
            }
            catch (Exception e)
            {
                // Errors are only logged; whatever was merged into the caches before the failure
                // stays there.
                _logger.LogError(e, "Error in async init of FWFileService");
            }
            finally
            {
                _lastFWSync = DateTime.UtcNow;
                lock(_lockObjForRefresh)
                {
                    _isCurrentlyRefreshing = false;
                }
            }
        }

        private void UpdateCache(List<FWFile> mostRecentFilesFromOnline, List<DeviceType> deviceTypes, List<FWFile> localFiles)
        {
            var versionsChanged = new List<VersionChangedModel>();

            // Device types that share a FWType are handled once. The first of each group stands
            // for logging and for the cache key.
            foreach (var group in deviceTypes.GroupBy(x => x.FWType))
            {
                var deviceType = group.First();
                // Only the first online file with this FWType is treated as the most recent one.
                var currFile = mostRecentFilesFromOnline.FirstOrDefault(x => x.FWType == deviceType.FWType);
                if (currFile != null)
                {
                    // get information about most recent FW file from cache, or add it to the cache if it does not exist
                    var cachedResult = false;
                    if (!_cache.TryGetValue(deviceType.FWType, out var cacheEntry))
                    {
                        cacheEntry = new FWFileCacheWrapper(currFile, deviceType.FWType);
                        _cache.TryAdd(deviceType.FWType, cacheEntry);
                        cachedResult = true;
                    }

                    // if cache has been added or the new most recent file is different than the cached one
                    if (cachedResult
                        || cacheEntry.MostRecentOnline == null
                        || (cacheEntry.MostRecentOnline.Version != currFile.Version))
                    {
                        // there is a new version 
                        versionsChanged.Add(new VersionChangedModel(deviceType.FWType, currFile.Version));
                        // Example: the cache holds "1.23a" and the config now lists "1.24a". One
                        // VersionChangedModel with "1.24a" is queued, and the wrapper switches to
                        // the new online file.
                        cacheEntry.MostRecentOnline = currFile;
                    }

                    // update files which present on the directory and update to cache
                    var presentFiles = localFiles.Where(x => x.FWType == deviceType.FWType).ToList();
                    // Local files are added only for FWTypes present in both the database and the
                    // config. Files of any other FWType stay on disk but outside the cache.
                    foreach (var presentFile in presentFiles)
                    {
                        cacheEntry.AddOrUpdate(presentFile);
                    }
                }
                else
                {
                    _logger.LogDebug("No FW config found in config XML for DeviceType {DeviceType}, FWType {FWType}", deviceType.Type, deviceType.FWType);
                }
            }

            // All changes go out as a single batch, and nothing is emitted when nothing changed.
            if (versionsChanged.Any())
            {
                _recentVersionSubject.OnNext(versionsChanged);
            }
        }

        private void UpdateRaucbCache(List<FWFile> localFiles)
        {
            var versionsChanged = new List<VersionChangedModel>();

            foreach (var localFile in localFiles)
            {
                // The same hash under another path counts as a duplicate: the file being scanned
                // is deleted and the cached one kept. The same hash under the same path is neither
                // deleted nor reported again.
                if (_raucbCache.TryGetValue(localFile.CmsInfo.VerityHash, out var imageOnDisk) && !imageOnDisk.FullPath.Equals(localFile.FullPath))
                {
                    // version already known and belongs to another file
                    _logger.LogWarning("Raucb file with <{buildNr}/{version}/{hash}> already exists", localFile.BuildNumber, localFile.Version, localFile.CmsInfo.VerityHash);
                    // handle duplicates
                    try
                    {
                        Delete(localFile.FullPath);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Cannot delete duplictate Raucb file with <{buildNr}/{version}/{hash}>", localFile.BuildNumber, localFile.Version, localFile.CmsInfo.VerityHash);
                    }
                }
                else if (_raucbCache.TryAdd(localFile.CmsInfo.VerityHash, localFile))
                {
                    // Raucb changes are reported with FWType 0.
                    versionsChanged.Add(new VersionChangedModel(0, localFile.Version));
                }
            }

            if (versionsChanged.Any())
            {
                _recentVersionSubject.OnNext(versionsChanged);
            }
        }

        private async Task<ICollection<DeviceType>> ReadDeviceTypesAsync()
        {
            // A new scope gives a unit of work of its own; it is disposed when the method returns,
            // after the list has been read.
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            var rs = await deviceTypeRepo.GetAllAsync().ConfigureAwait(false);
            return rs;
        }

        private async Task StartFWDownloads()
        {
            var options = _optionsMonitor.CurrentValue;
            _logger.LogInformation($"AutoDownload enabled: <{options.AutoDownload}>");
            if (options.AutoDownload)
            {
                // The interval is converted to milliseconds and split into tenths, with integer
                // division applied before scaling. For 10 minutes: 10*60/10*1000 = 60000 ms per
                // wait, and 600000 - 60000 = 540000 ms in total. All three counters here hold
                // milliseconds.
                var waitJunkInMS = options.SyncFWFilesFrequencyInMin * 60 / 10 * 1000 /*to ms*/;
                var maxWaitSeconds = options.SyncFWFilesFrequencyInMin * 60 * 1000 /*to ms*/ - waitJunkInMS;
                var alreadyWaitedSeconds = 0;
                var task = GetFirstDownloadTask();
                // Waits for running downloads to finish, one chunk at a time, on the event of some
                // entry in _currentlyDownloading. The loop stops when none remain or the time
                // budget is used up.
                while(task != null && alreadyWaitedSeconds < maxWaitSeconds)
                {
                    var startedWaiting = DateTime.UtcNow;
                    _logger.LogDebug($"Cannot start cyclic download as currently <{_currentlyDownloading.Count}> other files are being downloaded. Wait for {waitJunkInMS}ms");
                    using var cts = new CancellationTokenSource(waitJunkInMS);
                    var wh = task.AutoResetEvent;
                    await wh.WaitOneAsync(cts.Token);
                    var diff = DateTime.UtcNow - startedWaiting;
                    task = GetFirstDownloadTask();
                    alreadyWaitedSeconds += (int)diff.TotalMilliseconds;
                }
                _logger.LogTrace("Wait ...");
                await Task.Delay(2000);
                _logger.LogTrace("Wait finished");
                // Auto-downloads start only when no download is running; otherwise this cycle
                // starts none. Both passes run fire-and-forget, so their exceptions never reach
                // the refresh.
                if (task == null)
                {
                    _ = DownloadRecentFWForInstalledDevices();
                    _ = DownloadRecentRaucbFWForInstalledDevices();
                }
            }
        }

        private FWDownloadTask GetFirstDownloadTask()
        {
            // Dictionary order is not defined, so this returns any one running task, used only as
            // something to wait on.
            FWDownloadTask task = null;
            lock (_currentlyDownloading)
            {
                if (_currentlyDownloading.Count > 0)
                {
                    task = _currentlyDownloading.FirstOrDefault().Value;
                }
            }
            return task;
        }

        private async Task DownloadRecentRaucbFWForInstalledDevices()
        {
            var downloadTasks = new List<Task<FWFile?>>();

            var toDownload = new List<ApiFirmwareInfo>();
            // Every info whose verity hash is not cached yet is a download candidate.
            foreach (var file in _fwInfos)
            {
                if (!_raucbCache.TryGetValue(file.VerityHash, out var _))
                {
                    toDownload.Add(file);
                }
            }

            // Only candidates compatible with at least one model returned by GetModels are
            // downloaded.
            var model = GetDeviceService().GetModels();
            // AutoDownload is read again through CurrentValue, which can change between the start
            // of the refresh and this point.
            if (!toDownload.Any() || !_optionsMonitor.CurrentValue.AutoDownload)
            {
                return;
            }

            foreach(var file in toDownload)
            {
                if (!model.Intersect(file.Compatibles).Any())
                {
                    _logger.LogTrace("Rauc-Download not necesary, we don't have any of models <" + string.Join(",", file.Compatibles));
                    continue;
                }

                // Uses the same key that DownloadRaucbFile and UnlockDownloading build for raucb
                // files, so an image already being fetched is skipped.
                var key = new FWKey(file.DownloadPath);
                if(_currentlyDownloading.ContainsKey(key))
                {
                    _logger.LogInformation("Rauc-Download for version <" + file.Version + "> has previously been started -> skip!");
                    continue;
                }

                // The FWFile is built from the info's data so that DownloadRaucbFile has a URL and
                // a download key. The downloaded image is parsed again once it is on disk.
                var cms = new RaucCms()
                {
                    Build = file.Build,
                    Compatible = file.Compatibles,
                    VerityHash = file.VerityHash,
                    Version = file.Version
                };
                // Actuality Equal marks the image as the current version.
                var fwFile = new FWFile(file.DownloadPath, cms, VersionActuality.Equal);
                downloadTasks.Add(DownloadRaucbFile(fwFile));
            }

            await Task.WhenAll(downloadTasks);
            if (downloadTasks.Count > 0)
            {
                _logger.LogInformation($"Rauc-Downloading of <{downloadTasks.Count}> files finished");
            }
        }

        private async Task DownloadRecentFWForInstalledDevices()
        {
            var downloadTasks = new List<Task>();
            var deviceService = GetDeviceService();
            var devices = deviceService.GetAll(DeviceReadOptions.AllProperties);
            // Devices are grouped by their device type's FWType, giving at most one download per
            // FWType.
            var groups = devices.GroupBy(x => x.DeviceType.FWType);

            foreach (var group in groups)
            {
                var fwType = group.FirstOrDefault().DeviceType.FWType;
                // Only FWTypes with a cache entry whose current version is not on disk are
                // considered.
                if (_cache.TryGetValue(fwType, out var cacheEntry) && !cacheEntry.HasCurrentVersion)
                {
                    // All is true for an empty sequence, so if no device type has this FWType,
                    // either skip below applies as soon as a matching current raucb image is
                    // cached.
                    var relatedDeviceTypes = _deviceTypeService.GetAll().Where(x => x.FWType == fwType);
                    // The wgz download is skipped when every device type of this FWType is PF4 and
                    // a current PF4-capable raucb image is cached. The next check does the same
                    // for PF5.
                    if (relatedDeviceTypes.All(x => x.IsPF4) && _raucbCache.Values.Any(x => x.IsPF4Supported && x.VersionActuality == VersionActuality.Equal))
                    {
                        _logger.LogDebug("PF4: Skip download of wgz for fwType {fwType} as raucb is available", fwType);
                        continue;
                    }
                    if (relatedDeviceTypes.All(x => x.IsPF5) && _raucbCache.Values.Any(x => x.IsPF5Supported && x.VersionActuality == VersionActuality.Equal))
                    {
                        _logger.LogDebug("PF5: Skip download of wgz for fwType {fwType} as raucb is available", fwType);
                        continue;
                    }
                    // The downloads for the different FWTypes run concurrently.
                    downloadTasks.Add(DownloadRecentFWAsync(cacheEntry.FWType));
                }
            }
            _logger.LogTrace($"await for <{downloadTasks.Count}> download tasks");
            await Task.WhenAll(downloadTasks);
            _logger.LogTrace($"await for <{downloadTasks.Count}> download tasks FINISHED");
        }

        private IDeviceService GetDeviceService()
        {
            // Each call creates a new scope and resolves IDeviceService from it.
            var scope = _scopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<IDeviceService>();
        }

        private async Task GetVersionInfosAsync()
        {
            try
            {
                List<ApiFirmwareInfo>? info = null;
                try
                {
                    {
                        // The inner block ends the scope right after the remote call, before the
                        // file work starts.
                        using var scope = _scopeFactory.CreateScope();
                        var client = scope.ServiceProvider.GetService<IFpMgmtHttpClient>();
                        // GetService can return null. The exception that follows then lands in the
                        // catch below and switches to the local fallback.
                        info = await client.GetLatestVersions().ConfigureAwait(false);
                    }

                    var json = JsonConvert.SerializeObject(info, Formatting.Indented);
                    // The fetched infos are saved to disk so that a later failed fetch can fall
                    // back to them.
                    File.WriteAllText(UpdateInfoLocalPath, json);
                    if (!EnvironmentHelper.IsProduction)
                    {
                        var projectPath = Path.Combine(EnvironmentHelper.ProjectPath, "Data");
                        Copy(UpdateInfoLocalPath, Path.Combine(projectPath, Path.GetFileName(UpdateInfoLocalPath)));
                    }
                }
                catch(Exception e)
                {
                    _logger.LogWarning(e, "Cannot fetch update info from online -> use local fallback");
                    // Falls back to the last saved copy. If reading or parsing it fails too, the
                    // outer catch leaves _fwInfos empty.
                    info = JsonConvert.DeserializeObject<List<ApiFirmwareInfo>>(File.ReadAllText(UpdateInfoLocalPath));
                }
                // The list is replaced as a whole. Then every cached raucb image gets its
                // actuality recomputed against the new infos, using its first model.
                _fwInfos = info.ToList();

                foreach (var rs in _raucbCache.Values)
                {
                    rs.VersionActuality = GetVersionActuality(rs.Models?.FirstOrDefault(), rs.Version, rs.BuildNumber);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error fetching version info from remote api");
                _fwInfos = new List<ApiFirmwareInfo>();
            }
        }

        /// <summary>
        /// Recomputes three fields on the device: available versions, actuality and latest version.
        /// Returns true if any of them changed; the device is updated in place.
        /// </summary>
        public bool UpdateVersionInfos(Device device)
        {
            bool rs = false;
            var availableVersions = GetAvailableVersions(device);
            // Among the current versions (actuality Equal), the longest version string counts as
            // latest. Example: "1.2" and "1.2a" give "1.2a".
            var latest = availableVersions.Where(x => x.CurrentVersion).OrderByDescending(x => x.Version.Length).FirstOrDefault();
            var fwLatest = latest?.Version;
            var fwActuality = VersionActuality.Unknown;
            // When no local file is current, falls back to the first version info that lists the
            // device model.
            if (string.IsNullOrEmpty(fwLatest) && !string.IsNullOrEmpty(device.Model))
            {
                fwLatest = _fwInfos.FirstOrDefault(x => x.Compatibles.Contains(device.Model))?.Version;
            }
            if(!string.IsNullOrEmpty(fwLatest))
            {
                fwActuality = GetVersionActuality(device.FWVersion, fwLatest);
            }
            // The comparison is order-sensitive. The log below sorts both lists only for display.
            var previousVersions = (device.AvailableFWVersions ?? new FwVersion[0]).Select(x => x.Version);
            var newVersions = availableVersions.Select(x => x.Version);
            if (!previousVersions.SequenceEqual(newVersions))
            {
                // different elements
                rs = true;
                _logger.LogDebug("/S={serial}AvailableFWVersions changed: '{prevVersions}' -> '{newVersions}'", device.SerialNumber,
                    string.Join(",", (device.AvailableFWVersions ?? new FwVersion[0]).Select(x => x.Version).OrderBy(x => x)),
                    string.Join(",", (availableVersions ?? new FwVersion[0]).Select(x => x.Version).OrderBy(x => x)));
                device.AvailableFWVersions = availableVersions;
            }
            if(device.FWActuality != fwActuality)
            {
                // different elements
                rs = true;
                _logger.LogDebug("/S={serial}FWActuality changed: '{prevActuality}' -> '{newActuality}'", device.SerialNumber, device.FWActuality, fwActuality);
                device.FWActuality = fwActuality;
            }
            if (device.FwVersionLatest != fwLatest)
            {
                // different elements
                rs = true;
                _logger.LogDebug("/S={serial}FwVersionLatest changed: '{prevLatest}' -> '{newLatest}'", device.SerialNumber, device.FwVersionLatest, fwLatest);
                device.FwVersionLatest = fwLatest;
            }
            if (rs)
            {
                _logger.LogDebug("/S={serial}VersionInfo changed", device.SerialNumber);
            }
            return rs;
        }

        /// <summary>
        /// Raucb versions are included only when both FWHelper and the device report rauc support.
        /// In that case a missing model returns no versions at all, not even wgz ones.
        /// </summary>
        public FwVersion[] GetAvailableVersions(Device device)
        {
            var isRaucbSupported = FWHelper.IsRaucSupported(device);

            IEnumerable<FWFile>? files = null;
            if (isRaucbSupported && device.IsRaucSupported)
            {
                if (string.IsNullOrEmpty(device.Model))
                {
                    return new FwVersion[0];
                }
                files = GetVersions(device.Model);
            }
            else
            {
                files = new List<FWFile>();
            }

            // Wgz files of the device's FWType are always added; an uncached FWType adds nothing.
            files = files.Union(GetVersions(device.DeviceType.FWType));

            // Sorted descending as text. Each entry is flagged as current when its actuality is
            // Equal.
            var rs = files.OrderByDescending(x => x.Version).Select(file =>
            {
                return new FwVersion(file.Version, file.VersionActuality == VersionActuality.Equal);
            });
            return rs.ToArray();
        }

        private async Task<ParsedXmlConfigResult> DownloadConfigAsync()
        {
            var fwManagementConfig = _optionsMonitor.CurrentValue;
            // At most two attempts. If the first try fails, continue jumps to the condition;
            // ++retries gives 1 < 2, so a second try runs. If that fails too, an error is logged,
            // and ++retries gives 2, which ends the loop.
            var retries = 0;
            do
            {
                try
                {
                    var dir = Path.GetDirectoryName(ConfigXmlLocalPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // Downloading to a .tmp file first means a failed transfer leaves the previous
                    // config XML in place.
                    var tempPath = ConfigXmlLocalPath + ".tmp";
                    if (File.Exists(tempPath))
                    {
                        Delete(tempPath);
                    }
                    // download new config xml
                    using (var client = _communicationFactory.CreateHttpClient())
                    using (var response = await client.GetAsync(fwManagementConfig.ConfigXmlURL, HttpCompletionOption.ResponseHeadersRead))
                    using (Stream streamToReadFrom = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                    {
                        var tempFile = Path.GetTempFileName();
                        using (Stream streamToWriteTo = File.Open(tempPath, FileMode.Create))
                        {
                            await streamToReadFrom.CopyToAsync(streamToWriteTo).ConfigureAwait(false);
                        }
                    }
                    // Outside production, a copy of the downloaded file also goes into the
                    // project's Data folder.
                    if (!EnvironmentHelper.IsProduction)
                    {
                        var projectPath = Path.Combine(EnvironmentHelper.ProjectPath, "Data");
                        Copy(tempPath, Path.Combine(projectPath, Path.GetFileName(fwManagementConfig.ConfigXmlLocal)));
                    }
                    // The old file is deleted first because the two-argument File.Move throws when
                    // the target exists.
                    if (File.Exists(ConfigXmlLocalPath))
                    {
                        Delete(ConfigXmlLocalPath);
                    }
                    Move(tempPath, ConfigXmlLocalPath);
                }
                catch (Exception e)
                {
                    string msg = $"Error downloading XML FW config file from <{fwManagementConfig.ConfigXmlURL}>";
                    if (retries > 0)
                    {
                        _logger.LogError(e, msg);
                    }
                    else
                    {
                        _logger.LogWarning(e, msg);
                    }
                    continue;
                }
                break;
            } while (++retries < 2);

            // Parses whatever file is at the local path, so after two failed downloads the
            // previously saved config is used.
            return await _xmlParser.ParseAndGetServerFWVersions(ConfigXmlLocalPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Read through CurrentValue on every access, so a changed setting applies from the next
        /// use.
        /// </summary>
        private string ConfigXmlLocalPath => _optionsMonitor.CurrentValue.ConfigXmlLocal;

        private string UpdateInfoLocalPath => _optionsMonitor.CurrentValue.UpdateInfoLocal;

        public async Task<FWFile?> DownloadRaucbFile(FWFile file2download)
        {
            FWFile? rs = null;
            try
            {
                // For raucb files this gives a temp "<name>.tmp" and a final "<name>#<UniqueKey>"
                // inside the raucb folder.
                GetFilePaths(file2download, file2download.Url, out var tempPath, out var path, "");

                // set current download target
                FWDownloadTask waitingTask = null;
                var url = file2download.Url;
                var key = new FWKey(url);
                // The check and the registration happen under one lock. The first caller for a URL
                // owns the download, and later callers receive the existing task to wait on.
                lock (_currentlyDownloading)
                {
                    if (_currentlyDownloading.ContainsKey(key))
                    {
                        waitingTask = _currentlyDownloading[key];
                    }
                    else
                    {
                        // The scope only supplies the task's logger and is disposed at the end of
                        // this block.
                        using var scope = _scopeFactory.CreateScope();
                        _currentlyDownloading.Add(key, new FWDownloadTask(
                            tempPath,
                            url,
                            scope.ServiceProvider.GetRequiredService<ILogger<FWDownloadTask>>()
                            ));
                    }
                }
                // Waiters block for up to 10800000 ms (three hours) on the owner's event. They
                // then return the input file, whatever the outcome of the owner's download.
                if (waitingTask != null)
                {
                    _logger.LogInformation($"File <{file2download.Url}> is currently downloading - Don't start download again!");
                    // another is currently downloading this file -> just wait
                    using var cts = new CancellationTokenSource(10800000);
                    await waitingTask.AutoResetEvent.WaitOneAsync(cts.Token);
                    return file2download;
                }

                // A failed Start retries until retry reaches 3 and then gives up with null, which
                // is four attempts. An exception retries while retry was below 3 and is rethrown
                // after that.
                var retry = 0;
                var maxRetry = 3;

                // download file
                while (rs == null)
                {
                    try
                    {
                        _logger.LogInformation($"Raucb-Downloading FW file <{file2download.Url}> to <{tempPath}>. Current downloads: <{_currentlyDownloading.Count}>.");
                        var success = await _currentlyDownloading[key].Start(_communicationFactory);
                        if (success)
                        {
                            // if download successfully finished store final file path in FW file list
                            _logger.LogInformation($"Raucb-Downloading FW file {file2download.Url} finished -> Switch to production file {path}. Remaining downloads: {_currentlyDownloading.Count - 1}");
                            try
                            {
                                // The image is parsed as raucb first, and its verity hash becomes
                                // the cache key.
                                var cms = _fwFileRaucParser.Parse(tempPath);
                                rs = new FWFile(Path.GetFileName(path), Path.GetDirectoryName(path), cms, file2download.VersionActuality);
                                _raucbCache.TryAdd(cms.VerityHash, rs);
                            }
                            catch (Exception)
                            {
                                _logger.LogInformation("Cannot parse rauc cms. Continue to parse info using the 'old' way");
                                rs = null;
                            }
                            
                            // Fallback for a file that is not a raucb image: it is validated and
                            // parsed as wgz, then added to the wrapper of its FWType.
                            if (rs == null)
                            {
                                rs = new FWFile();
                                if (!IsFWFileValid(tempPath))
                                {
                                    throw new ArgumentException($"Source file <" + tempPath + "> is not valid");
                                }

                                var dlFileInfo = _fwFileBinaryParser.GetFWFileInfo(tempPath);
                                // The first device type named in the file decides FWType and
                                // FWGroup.
                                var deviceType = _deviceTypeService.GetDeviceType(dlFileInfo.DeviceTypes.First());
                                rs.FWType = deviceType.FWType;
                                rs.FWGroup = deviceType.FWGroup;
                                rs.DeviceTypes = _deviceTypeService.GetFirmwareTypeDeviceTypeNames(rs.FWType);
                                rs.Version = dlFileInfo.Version;
                                rs.BuildNumber = dlFileInfo.BuildNumber;
                                var retrieved = _cache.TryGetValue(rs.FWType, out var cacheEntry);
                                cacheEntry.AddOrUpdate(rs);
                            }

                            // Moves the temp file to the final path and records that path on the
                            // result.
                            SetTargetFile(rs, tempPath, path);
                        }
                        else
                        {
                            _logger.LogWarning($"Raucb-Downloading FW file {file2download.Url} did not complete");
                            if (retry++ >= maxRetry)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        rs = null;
                        var tryAgain = retry++ < maxRetry; // max 3 retry
                        _logger.LogError(e, $"Raucb-Downloading FW file <{file2download.Url}> with error. TryAgain: {tryAgain}, Retry {retry}. ");
                        if (!tryAgain)
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Always releases the key and wakes any waiters, whether the download succeeded,
                // failed or threw.
                UnlockDownloading(file2download);
            }

            return rs;
        }

        public async Task<FWFile?> DownloadRecentFWAsync(int fwType)
        {
            if (!_cache.TryGetValue(fwType, out var wrp))
            {
                _logger.LogError($"Cannot download FW file for {fwType}");
                return null;
            }

            // If the most recent online version is already on disk, CurrentLocal is returned
            // without downloading.
            if (wrp.GetAvailableVersions().Any(x => x.Version == wrp.MostRecentOnline.Version))
            {
                _logger.LogInformation($"The requested FW file for <{fwType}> is already up to date (Version: {wrp.MostRecentOnline.Version})");
                return wrp.CurrentLocal;
            }

            FWFile? rs = null;
            try
            {
                GetFilePaths(wrp.MostRecentOnline, wrp.MostRecentOnline.FileName, out var tempPath, out var path, "");

                // set current download target
                FWDownloadTask waitingTask = null;
                // Wgz downloads are keyed by FWType, FWGroup and version, the same key that
                // UnlockDownloading builds for non-raucb files.
                var key = new FWKey(wrp.MostRecentOnline.FWType, wrp.MostRecentOnline.FWGroup, wrp.MostRecentOnline.Version);
                // The URL is _baseUrl plus the online file name; _baseUrl comes from the last
                // successful config read.
                var url = _baseUrl + wrp.MostRecentOnline.FileName;
                lock (_currentlyDownloading)
                {
                    if (_currentlyDownloading.ContainsKey(key))
                    {
                        waitingTask = _currentlyDownloading[key];
                    }
                    else
                    {
                        using var scope = _scopeFactory.CreateScope();
                        _currentlyDownloading.Add(key, new FWDownloadTask(
                            tempPath,
                            url,
                            scope.ServiceProvider.GetRequiredService<ILogger<FWDownloadTask>>()
                            ));
                    }
                }
                // Waiters get MostRecentOnline back once the owner finishes or the three-hour wait
                // ends.
                if (waitingTask != null)
                {
                    _logger.LogInformation($"File {wrp.MostRecentOnline.FileName} (FWType: {fwType}) is currently downloading - Don't start download again!");
                    // another is currently downloading this file -> just wait
                    using var cts = new CancellationTokenSource(10800000);
                    await waitingTask.AutoResetEvent.WaitOneAsync(cts.Token);
                    return wrp.MostRecentOnline;
                }

                // Uses the same retry counts as DownloadRaucbFile: four failed Starts, or three
                // retries after exceptions before rethrowing.
                var retry = 0;
                var maxRetry = 3;

                // download file
                while (rs == null)
                {
                    try
                    {
                        _logger.LogInformation($"Downloading FW file <{wrp.FWType}> from <{url}> to <{tempPath}>. Current downloads: <{_currentlyDownloading.Count}>.");
                        var success = await _currentlyDownloading[key].Start(_communicationFactory);
                        if (success)
                        {
                            // if download successfully finished store final file path in FW file list
                            _logger.LogInformation($"Downloading FW file {wrp.FWType} finished -> Switch to production file {path}. Remaining downloads: {_currentlyDownloading.Count - 1}");
                            // AddNewFWFile parses the temp file, copies it to the final path,
                            // deletes the temp file, caches it and publishes the change. It also
                            // calls UnlockDownloading, which the finally block calls a second
                            // time.
                            rs = AddNewFWFile(tempPath, path);
                        }
                        else
                        {
                            _logger.LogWarning($"Downloading FW file {wrp.FWType} did not complete");
                            if (retry++ >= maxRetry)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        var tryAgain = retry++ < maxRetry; // max 3 retry
                        _logger.LogError(e, $"Downloading FW file <{fwType}> with error. TryAgain: {tryAgain}, Retry {retry}. ");
                        if (!tryAgain)
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                UnlockDownloading(wrp.MostRecentOnline);
            }

            return rs;
        }

        private void UnlockDownloading(FWFile file)
        {
            FWDownloadTask waitingTask = null;
            lock (_currentlyDownloading)
            {
                FWKey key;
                // The key must be built the same way as at registration: the URL for raucb,
                // FWType/FWGroup/Version otherwise. A different key would leave the entry
                // registered and its waiters blocked.
                if (file.IsRaucb)
                {
                    key = new FWKey(file.Url);
                }
                else
                {
                    key = new FWKey(file.FWType, file.FWGroup, file.Version);
                }
                _currentlyDownloading.TryGetValue(key, out waitingTask);
                _currentlyDownloading.Remove(key);
                // A task still in progress is cancelled before its entry disappears.
                if (waitingTask != null && waitingTask.InProgress)
                {
                    waitingTask.Cancel();
                }
            }
            if (waitingTask != null)
            {
                // Signalled after the lock is left. This releases the callers waiting in the
                // download methods and in StartFWDownloads.
                waitingTask.AutoResetEvent.Set();
            }
        }

        private void GetFilePaths(FWFile file, string fileName, out string tempPath, out string path, string additionalTmpSuffix = "")
        {
            var localDir = _optionsMonitor.CurrentValue.LocalDirectory;
            if (file.IsRaucb)
            {
                // Example with suffix "upload": the name "img.raucb" gives the temp
                // "raucb/img.raucb.uploadtmp" and the final "raucb/img.raucb#<UniqueKey>" under
                // LocalDirectory.
                tempPath = Path.Combine(localDir, "raucb", Path.GetFileName(fileName) + "." + additionalTmpSuffix + "tmp");
                path = Path.Combine(localDir, "raucb", Path.GetFileName(fileName) + "#" + file.UniqueKey);
            }
            else
            {
                // Only the name part is used, so any directory parts in the input are dropped.
                fileName = Path.GetFileName(fileName);
                var regex = new Regex(FW_FILE_PATTERN);
                Match m = regex.Match(fileName);
                // A name already in canonical form is reduced to its middle part, so prefixes and
                // versions don't pile up. Example: "007_ctrl_V1.23a" becomes "ctrl".
                if (m.Success)
                {
                    // rename to original prod.-filename
                    fileName = m.Groups[2].ToString();
                }

                // Example: FWType 7, name "ctrl", version "1.23a" and no suffix give the temp
                // "007_ctrl_V1.23a.tmp" and the final "007_ctrl_V1.23a".
                tempPath = Path.Combine(localDir, $"{file.FWType:000}_{fileName}_V{file.Version}.{additionalTmpSuffix}tmp");
                path = Path.Combine(localDir, $"{file.FWType:000}_{fileName}_V{file.Version}");
            }
            // Both results must lie inside LocalDirectory; otherwise an ArgumentException stops
            // the caller before any file is touched.
            EnsureInsideDirectory(localDir, tempPath);
            EnsureInsideDirectory(localDir, path);
        }

        private static void EnsureInsideDirectory(string baseDir, string path)
        {
            // An empty base directory means the current working directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            var relative = Path.GetRelativePath(basePath, Path.GetFullPath(path));
            // Example: base "/data/fw" and path "/data/other/x" give the relative path
            // "../other/x", which is rejected. A rooted result, such as another drive on Windows,
            // is rejected too. The base itself gives "." and passes.
            if (relative == ".."
                || relative.StartsWith(".." + Path.DirectorySeparatorChar)
                || relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                || Path.IsPathRooted(relative))
            {
                throw new ArgumentException($"Path <" + path + "> is outside of the firmware directory");
            }
        }

        private void SetTargetFile(FWFile localFwFile, string tempPath, string path)
        {
            // A missing temp file throws before anything at the target is deleted.
            if (!File.Exists(tempPath))
            {
                throw new FileNotFoundException($"Source file <" + tempPath + "> does not exist");
            }
            // The two-argument File.Move throws on an existing target, hence the delete first.
            if (File.Exists(path))
            {
                Delete(path);
            }

            Move(tempPath, path);
            localFwFile.Path = Path.GetDirectoryName(path);
            localFwFile.FileName = Path.GetFileName(path);
        }

        /// <summary>
        /// try to parse the given file (raucb or binary)
        /// </summary>
        /// <param name="fullFilename">current file name</param>
        /// <param name="origFileName">originalFileName / user uploaded name</param>
        /// <returns></returns>
        public FWFile TryParseFwFileInfo(string fullFilename, string origFileName)
        {
            // The wgz parser goes first. Only a null result leads to a raucb attempt, and if that
            // fails too it is logged and null is returned.
            var fileInfo = _fwFileBinaryParser.GetFWFileInfo(fullFilename, origFileName);
            if (fileInfo == null)
            {
                try
                {
                    var cms = _fwFileRaucParser.Parse(fullFilename);
                    fileInfo = CreateRaucbFwFileInfo(fullFilename, cms);
                }
                catch (Exception e)
                {
                    _logger.LogInformation(e, "Cannot parse RaucCms for <{fullFileName}>", fullFilename);
                }
            }
            return fileInfo;
        }

        /// <inheritdoc />
        public FWFile? AddNewFWFile(string tempPath, string origFileName)
        {
            if (!File.Exists(tempPath))
            {
                throw new FileNotFoundException($"Source file <" + tempPath + "> does not exist");
            }
            // origFileName is handed to the wgz parser. If neither parser recognises the file, a
            // FileFormatException is thrown.
            var fileInfo = TryParseFwFileInfo(tempPath, origFileName);
            if(fileInfo == null)
            {
                throw new FileFormatException($"File <" + tempPath + "> is not a valid FW file based on missing binary information");
            }

            FWFile existingVersion = null;
            FWFileCacheWrapper cacheEntry = null;
            _logger.LogDebug("Found <{0}> file", fileInfo.IsRaucb ? "raucb" : "wgz");
            // Raucb duplicates are found by verity hash. Wgz duplicates are found by version
            // within the FWType's wrapper, which must exist, or else an InvalidOperationException
            // is thrown.
            if (fileInfo.IsRaucb)
            {
                // store raucb file to raucb storage directory
                existingVersion = _raucbCache.Values.FirstOrDefault(x => x.CmsInfo.VerityHash == fileInfo.CmsInfo.VerityHash);
            }
            else
            {
                // store wgz file to firmware storage directory
                if (!_cache.TryGetValue(fileInfo.FWType, out cacheEntry))
                {
                    throw new InvalidOperationException($"Cannot find DeviceType with FWType <{fileInfo.FWType}>");
                }
                existingVersion = cacheEntry.GetVersion(fileInfo.Version);

                _logger.LogInformation($"User uploaded valid FW file. Add <{origFileName}/{tempPath}> to FW storage");
                
                // Replacing an existing version reuses its name part, so the new file lands on the
                // same final path. Example: the existing "007_ctrl_V1.23a" gives the name "ctrl".
                if (existingVersion != null)
                {
                    var regex = new Regex(FW_FILE_PATTERN);
                    Match m = regex.Match(existingVersion.FileName);
                    if (m.Success)
                    {
                        // rename to original prod.-filename
                        origFileName = m.Groups[2].ToString();
                    }
                }
            }
            // The "upload" suffix gives a temp name distinct from a download's, e.g.
            // "007_ctrl_V1.23a.uploadtmp" instead of "007_ctrl_V1.23a.tmp".
            GetFilePaths(fileInfo, origFileName, out var tempPath2, out var path, "upload");
            // An existing file is replaced through the upload temp copy, then swapped by one
            // delete and one move. A new file is copied straight to its target.
            if (existingVersion != null)
            {
                _logger.LogInformation("User uploaded already existing FW file. Delete existing <" + existingVersion.FileName + "> and replace");

                Copy(tempPath, tempPath2);

                Delete(path);
                Move(tempPath2, path);
            }
            else
            {
                Copy(tempPath, path);
            }

            fileInfo.FileName = Path.GetFileName(path);
            fileInfo.Path = Path.GetDirectoryName(path);

            // The source file is deleted only after it has been copied.
            Delete(tempPath);
            if (fileInfo.IsRaucb)
            {
                // Actuality uses the first model. TryAdd keeps an already cached entry with the
                // same hash rather than replacing it.
                fileInfo.VersionActuality = GetVersionActuality(fileInfo.Models.First(), fileInfo.Version, fileInfo.BuildNumber);
                _raucbCache.TryAdd(fileInfo.CmsInfo.VerityHash, fileInfo);
            }
            else
            {
                fileInfo.VersionActuality = GetVersionActuality(fileInfo.FWType, fileInfo.Version);
                // Wgz files are compared with their FWType's most recent online version and added
                // or updated in the wrapper found above.
                cacheEntry.AddOrUpdate(fileInfo);
            }
            UnlockDownloading(fileInfo); // Upload is no download - but other downloads cause locks, so we can release the lock
            PublishFwChange(fileInfo);

            return fileInfo;
        }
        private void Move(string uploadTmpPath, string path)
        {
            _logger.LogDebug("Move <" + uploadTmpPath + "> ...");
            File.Move(uploadTmpPath, path);
        }
        private void Delete(string path)
        {
            _logger.LogDebug("Delete <" + path + "> ...");
            // File.Delete does not throw when the file is missing.
            File.Delete(path);
        }
        private void Copy(string tempPath, string path)
        {
            _logger.LogDebug($"Copy <{tempPath}> to <{path}> ...");
            // Overwrites an existing target.
            File.Copy(tempPath, path, true);
        }

        private void PublishFwChange(FWFile file)
        {
            // Sends a batch holding this single change to the same subscribers that receive
            // refresh batches.
            _recentVersionSubject.OnNext(new List<VersionChangedModel> { new VersionChangedModel(file.FWType, file.Version) });
        }

        /// <summary>
        /// create a List of all firmware files currently stored on the disk
        /// </summary>
        /// <returns></returns>
        private List<FWFile> InitLocalFWFiles()
        {
            var directory = _optionsMonitor.CurrentValue.LocalDirectory;

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Tidies the folder first: stale .tmp files are removed, and unknown files are renamed
            // or deleted. This way recognisable files carry canonical names before the scan below.
            ReorgDirectory(directory, FW_FILE_PATTERN);

            var localFWFiles = new List<FWFile>();
            var regex = new Regex(FW_FILE_PATTERN);
            string[]? files = null;
            // GetFiles is not recursive, so the raucb subfolder is not scanned here.
            files = Directory.GetFiles(directory);
            foreach (var file in files)
            {
                var localFile = Path.GetFileName(file);
                Match m = regex.Match(localFile);

                // Names that don't match the pattern are skipped here, not deleted.
                if (m.Success)
                {
                    var fileInfo = _fwFileBinaryParser.GetFWFileInfo(file);
                    // A file the wgz parser cannot read, or one without a version, is deleted.
                    if (fileInfo != null && !string.IsNullOrEmpty(fileInfo.Version))
                    {
                        // The three-digit prefix is parsed as the FWType; for example,
                        // "007_ctrl_V1.23a" gives 7.
                        var group = int.Parse(m.Groups[1].ToString());
                        var type = _deviceTypeService.GetFirmwareGroup(group);
                        // A negative group means the FWType is unknown. The file stays on disk but
                        // is not listed.
                        if (type < 0)
                        {
                            _logger.LogWarning($"Unknown FWType <{group}> -> Skip file");
                            continue;
                        }
                        var deviceTypeNames = _deviceTypeService.GetFirmwareTypeDeviceTypeNames(group);

                        // Computed against the cache as it stands before UpdateCache runs.
                        var actuality = GetVersionActuality(group, fileInfo.Version);

                        localFWFiles.Add(new FWFile(localFile, fileInfo.Version, group, type, directory, deviceTypeNames, actuality, fileInfo.BuildNumber));

                        _logger.LogDebug($"Found FW file {file}, FWType {group}, with version {fileInfo.Version} and build-number {fileInfo.BuildNumber}");
                    }
                    else
                    {
                        RemoveInvalidFile(file);
                    }
                }
            }

            return localFWFiles;
        }

        /// <summary>
        /// create a List of all firmware files currently stored on the disk
        /// </summary>
        /// <returns></returns>
        private List<FWFile> InitLocalRaucbFiles()
        {
            var localFiles = new List<FWFile>();

            var path = Path.Combine(_optionsMonitor.CurrentValue.LocalDirectory, "raucb");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(path);
            ReorgDirectory(path, RAUCB_FILE_PATTERN);

            string[]? files = null;
            files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                try
                {
                    // Every file in the folder must parse as rauc. Any failure, including an empty
                    // Compatible list in CreateRaucbFwFileInfo, deletes the file.
                    var cmsInfo = _fwFileRaucParser.Parse(file);
                    var fileInfo = CreateRaucbFwFileInfo(file, cmsInfo);

                    localFiles.Add(fileInfo);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "File <{GetByFileName}> is not a valid raucb format", file);
                    RemoveInvalidFile(file);
                }
            }

            return localFiles;
        }

        private FWFile CreateRaucbFwFileInfo(string fileWithPath, RaucCms info)
        {
            // Actuality is looked up with the first compatible model. First throws on an empty
            // list, which the callers' catch blocks handle as a parse failure.
            var actuality = GetVersionActuality(
                info.Compatible.First(),
                info.Version,
                info.Build
            );
            return new FWFile(Path.GetFileName(fileWithPath), Path.GetDirectoryName(fileWithPath), info, actuality);
        }

        private void ReorgDirectory(string path, string pattern)
        {
            try
            {
                var regex = new Regex(pattern);
                var files = Directory.GetFiles(path);
                foreach (var file in files)
                {
                    // Leftover .tmp files are deleted unless their name is the temp target of a
                    // running download.
                    if (file.EndsWith(".tmp") && !IsFileCurrentlyDownloading(Path.GetFileName(file)))
                    {
                        _logger.LogInformation("Delete temp. file " + file + " as download seems to have been canceled");
                        try
                        {
                            Delete(file);
                        }
                        catch (IOException e)
                        {
                            _logger.LogError(e, "Cannot delete <" + file + ">.");
                        }
                        continue;
                    }

                    var localFile = Path.GetFileName(file);
                    // Unknown names are parsed. A valid file is renamed to its canonical path,
                    // which may lie in the raucb folder; anything else is deleted.
                    if (!regex.IsMatch(localFile) && !IsFileCurrentlyDownloading(localFile))
                    {
                        _logger.LogInformation("Found currently unknown file <" + file + ">. Try to extract it's metadata...");
                        var fileInfo = TryParseFwFileInfo(file, file);
                        if (fileInfo != null)
                        {
                            string newPath = null;
                            try
                            {
                                // A file already at the canonical path is deleted and replaced by
                                // this one.
                                GetFilePaths(fileInfo, fileInfo.FileName, out var tempPath, out newPath);
                                if (File.Exists(newPath))
                                {
                                    Delete(newPath);
                                }
                                _logger.LogInformation($"File <{file}> is a valid FW file (Version: {fileInfo.Version}, FWType: {fileInfo.FWType}). Rename it to <{newPath}>");
                                SetTargetFile(fileInfo, file, newPath);
                                continue;
                            }
                            catch (Exception e)
                            {
                                // If the rename fails, the file is logged and left where it is.
                                _logger.LogError(e, $"Cannot rename FW file <{file}> to <{newPath}>");
                                continue;
                            }
                        }
                        RemoveInvalidFile(file);
                    }
                }
            }
            catch (Exception e)
            {
                // Any other error stops the reorganisation of this folder and is only logged.
                _logger.LogError(e, "Unexpected error in reorg directory");
            }
        }

        private void RemoveInvalidFile(string path)
        {
            // Delete failures are logged and swallowed so that scanning goes on.
            try
            {
                _logger.LogWarning("File <" + path + "> is not a valid FW file -> Delete it");
                Delete(path);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cannot delete unkown file <" + path + ">");
            }
        }

        private bool IsFWFileValid(string tempPath)
        {
            var fwFileInfo = _fwFileBinaryParser.GetFWFileInfo(tempPath);

            // Requires a parse result with a non-empty version and an FWType above zero.
            return fwFileInfo != null
                && !string.IsNullOrEmpty(fwFileInfo.Version)
                && fwFileInfo.FWType > 0;
        }

        private bool IsFileCurrentlyDownloading(string fileName)
        {
            // Compares the bare file name with each running task's temp target name.
            return _currentlyDownloading.Any(x => x.Value.TempTargetFileName == fileName);
        }

        public List<DeviceType> GetCompatibleDeviceTypes(FWFile fwFile)
        {
            // A file without models yields an empty list.
            if (fwFile.Models != null)
            {
                var allDeviceTypesInDb = _deviceTypeService.GetAll();

                var pf4 = fwFile.IsPF4Supported;
                var pf5 = fwFile.IsPF5Supported;
                // PF4 or PF5 support selects every device type with the matching flag; the two
                // sets are merged without duplicates.
                if (pf4 || pf5) // pf4 or pf5
                {
                    var devicesWithPF = new List<DeviceType>();
                    if (pf4)
                    {
                        devicesWithPF.AddRange(allDeviceTypesInDb.Where(x => x.IsPF4));
                    }
                    if (pf5)
                    {
                        devicesWithPF.AddRange(allDeviceTypesInDb.Where(x => x.IsPF5));
                    }
                    return devicesWithPF.Distinct().ToList();
                }
                else
                {
                    // Otherwise, each model's text before the first '-' is matched
                    // case-insensitively against the device type names. For example, "abc-12"
                    // gives "abc".
                    var typeStrings = fwFile?.Models.Select(x => x.Split("-")[0].ToLowerInvariant()).Distinct();
                    return allDeviceTypesInDb.Where(x => typeStrings.Contains(x.Type.ToLowerInvariant())).ToList();
                }

            }
            return new List<DeviceType>();
        }
    }
}
