/*
 * Answers firmware queries and keeps firmware state up to date. It draws on two in-memory caches
 * (one looked up by firmware type, one by device model for raucb files), a storage layer, a
 * metadata provider, a compatibility check, an event hub and a downloader. Init refreshes
 * metadata, scans local files, notifies subscribers and starts a background download sync; Trigger
 * repeats the refresh and notice. Uploads go through parsing, storage commit, cache insertion and
 * an event, and removals run the other way. UpdateVersionInfos recomputes a device's version
 * fields, and named subscriptions forward hub events to callbacks.
 */
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Cache;
using LorviRio.MgmtTool.Api.Services.Firmware.Common;
using LorviRio.MgmtTool.Api.Services.Firmware.Compatibility;
using LorviRio.MgmtTool.Api.Services.Firmware.Download;
using LorviRio.MgmtTool.Api.Services.Firmware.Event;
using LorviRio.MgmtTool.Api.Services.Firmware.Metadata;
using LorviRio.MgmtTool.Api.Services.Firmware.Storage;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.Firmware;

public class FwFileService : IFWFileService, ITriggeredService
{
    private readonly WgzCache _wgzCache;
    private readonly RaucbCache _raucbCache;
    private readonly IFirmwareStorage _storage;
    private readonly IFirmwareMetadataProvider _metadata;
    private readonly FirmwareCompatibilityService _compatibility;
    private readonly IFirmwareEventHub _eventHub;
    private readonly IFirmwareDownloader _downloader;
    /// <summary>
    /// Holds the running download sync. It starts as a completed task, so the first Trigger can
    /// start a sync even if Init has not run.
    /// </summary>
    private Task _sync = Task.CompletedTask;
    private readonly ILogger<FwFileService> _logger;

    /// <summary>
    /// Maps each subscriber name to the handle returned by the event hub, which allows one
    /// subscription per name.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _subscriptions = new();

    public FwFileService(
        WgzCache wgzCache,
        RaucbCache raucbCache,
        IFirmwareStorage storage,
        IFirmwareMetadataProvider metadata,
        FirmwareCompatibilityService compatibility,
        IFirmwareEventHub eventHub,
        IFirmwareDownloader downloader,
        ILogger<FwFileService> logger)
    {
        _wgzCache = wgzCache;
        _raucbCache = raucbCache;
        _storage = storage;
        _metadata = metadata;
        _compatibility = compatibility;
        _eventHub = eventHub;
        _downloader = downloader;
        _logger = logger;
    }

    public async Task Init()
    {
        await _metadata.RefreshAsync();
        await _storage.ScanLocalFirmwareFiles(CancellationToken.None);
        // Notifies version subscribers after the refresh and scan, passing type 0 and an empty
        // version rather than a specific file.
        _eventHub.PublishVersionUpdate(0, "");
        // The sync is not awaited here; it is stored so Trigger can tell whether it is still
        // running.
        _sync = _downloader.SyncDownloadsAsync();
    }

    public void Trigger()
    {
        // Refresh metadata
        _metadata.RefreshAsync().GetAwaiter().GetResult();
        _eventHub.PublishVersionUpdate(0, "");
        // IsCompleted is also true for faulted or cancelled tasks, so a failed sync is restarted,
        // but a running one is never duplicated.
        if (_sync.IsCompleted)
            _sync = _downloader.SyncDownloadsAsync();
    }

    /// <summary>
    /// Entries from the wgz cache come first, then those from the raucb cache.
    /// </summary>
    public List<FWFile> GetAll() => [.. _wgzCache.All, .. _raucbCache.All];
    public List<FWFile> GetVersions(int fwType) => _wgzCache.GetByFwType(fwType);
    public List<FWFile> GetVersions(string model) => _raucbCache.GetByModel(model);

    /// <summary>
    /// Builds a fresh combined list and scans it ignoring case; on a duplicate name the wgz entry
    /// wins because it comes first.
    /// </summary>
    public FWFile? GetByFileName(string fileName) => GetAll().FirstOrDefault(f => f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

    public VersionActuality GetVersionActuality(int fwType, FirmwareVersion version)
    {
        // The latest version for a type is looked up only in the wgz cache.
        FWFile? latest = _wgzCache.GetLatest(fwType);
        FirmwareVersion latestVersion = FirmwareVersion.Parse(latest?.Version);
        return FirmwareVersionComparer.CompareActuality(version, latestVersion);
    }

    public VersionActuality GetVersionActuality(FirmwareVersion currentVersion, FirmwareVersion latestVersion) => FirmwareVersionComparer.CompareActuality(currentVersion, latestVersion);

    public List<DeviceType> GetCompatibleDeviceTypes(FWFile fwFile) => _compatibility.GetCompatibleDeviceTypes(fwFile);

    public FWFile AddNewFWFile(string tempPath, string origFileName)
    {
        // Parse metadata
        var meta = _metadata.Parse(tempPath);
        // Commit storage
        var finalRelativePath = _storage.Commit(meta, tempPath, origFileName);

        // Raucb files go into the model-based cache; all other files go into the type-based cache
        // under their FW type.
        if (meta.IsRaucb)
            _raucbCache.Add(meta);
        else
            _wgzCache.Add(meta.FWType, meta);

        _eventHub.PublishVersionUpdate(meta.FWType, meta.Version);
        return meta;
    }

    public FWFile? RemoveByFileName(string fileName)
    {
        var fw = GetByFileName(fileName);
        if (fw == null) return null;

        if (fw.IsRaucb)
            _raucbCache.Remove(fw.CmsInfo.VerityHash!);
        else
            _wgzCache.Remove(fw.FWType, fw.Version);

        _storage.Delete(fw);
        // The event carries a null version to signal a removal for that type.
        _eventHub.PublishVersionUpdate(fw.FWType, null);
        return fw;
    }

    public bool UpdateVersionInfos( Device device)
    {
        var changed = false;

        // Determine latest versions and statuses for device type + model combos
        var typeMatches = _metadata.MetaStoreWGZ.Where(f => f.FWType == device.DeviceType.FWType);
        // Raucb metadata matches when its compatibles include the device model; with a null model
        // there are no raucb matches.
        var modelMatches = device.Model != null ? _metadata.MetaStoreRAUCB.Where(i => i.Compatibles.Contains(device.Model)) : Enumerable.Empty<FWFileMeta>();
        // This first pass reads the metadata provider's stores, not the local caches, and sorts
        // compatible entries newest first.
        var all = typeMatches.Concat(modelMatches).Where(fw => _compatibility.IsCompatible(fw, device))
                             .OrderByDescending(fw => fw.Version, FirmwareVersionComparer.Instance)
                             .ToList();

        // The highest compatible version, or null when nothing matches.
        var relevantVersion = all.FirstOrDefault()?.Version;
        var actuality = FirmwareVersionComparer.CompareActuality(FirmwareVersion.Parse(device.FWVersion, device.BuildNumber), relevantVersion);

 

        // Compares the raw version strings, so with no match the stored latest version becomes
        // null.
        if (relevantVersion?.Original != device.FwVersionLatest)
        { 
            device.FwVersionLatest = relevantVersion?.Original;
            changed = true;
        }
        if (actuality != device.FWActuality)
        {
            device.FWActuality = actuality;
     
            changed = true;
        }

        // The second pass uses the local caches to build the list of versions the device can be
        // offered.
        List<FWFile> typeFW = _wgzCache.GetByFwType(device.DeviceType.FWType);
        List<FWFile> modelFW = device.Model == null ? [] : _raucbCache.GetByModel(device.Model);

        var orderedFw = typeFW.Concat(modelFW)
            .Where(fw => _compatibility.IsCompatible(fw, device))
            .OrderByDescending(fw => FirmwareVersion.Parse(fw.Version, fw.BuildNumber), FirmwareVersionComparer.Instance)
            .ToList();
        var containsRaucbVersions = orderedFw.Any(v => v.IsRaucb);
        // Once any raucb version is present, wgz entries are never flagged latest. For example,
        // [raucb 2.0 Latest, wgz 1.5 Latest] gives [2.0 true, 1.5 false], while a list of only wgz
        // [1.5 Latest] gives [1.5 true].
        var versionArray = orderedFw.Select(fw => new FwVersion(fw.Version, fw.IsRaucb || !containsRaucbVersions ? fw.VersionActuality == VersionActuality.Latest : false)).ToArray();
        // A null list counts as empty, and the comparison depends on order.
        if (!(device.AvailableFWVersions ?? []).SequenceEqual(versionArray))
        {
            device.AvailableFWVersions = versionArray;
            changed = true;
        }


        // True when any of the three device fields was changed.
        return changed;
    }

    public void SubscribeRecentVersionChanges(string subscriberName, Action<IEnumerable<VersionChangedModel>> callback, Action? onCompleted = null)
    {
        // A name already in use is ignored, and the first callback stays registered.
        if (_subscriptions.ContainsKey(subscriberName))
            return;

        // Each single event is wrapped in a one-element collection to match the callback's
        // signature.
        IDisposable subscription = onCompleted == null
            ? _eventHub.SubscribeVersionUpdates(
                handler: (v) => callback([v])
            )
            : _eventHub.SubscribeVersionUpdates(
                handler: (v) => callback([v]),
                onCompleted: onCompleted
            );

        _subscriptions.Add(subscriberName, subscription);
    }

    public void UnsubscribeRecentVersionChanges(string subscriberName)
    {
        // Unknown names are ignored; a known subscription is disposed and then forgotten, so the
        // name can be used again.
        if (_subscriptions.TryGetValue(subscriberName, out var subscription))
        {
            subscription.Dispose();
            _subscriptions.Remove(subscriberName);
        }
    }
}
