/*
 * Keeps in-memory lists of the firmware available from the server: WGZ entries come from a
 * downloaded XML catalogue, and RAUCB entries come from an update-management API, with a local
 * JSON copy as fallback. RefreshAsync throttles calls by a configured interval and lets only one
 * refresh run at a time; it reloads WGZ, then RAUCB, and after each reload recomputes
 * VersionActuality for the cached files. Parse recognises a local firmware file by its name and by
 * which parser succeeds, then rates its version against these lists. When a source cannot be read
 * or parsed, its list becomes empty instead of keeping earlier entries.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Parsers;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.FPMgmt;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Services.Firmware.Cache;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Metadata
{
    public class FirmwareMetadataProvider : IFirmwareMetadataProvider
    {
        private readonly FWFileWgzParser _wgzParser;
        private readonly FWFileRaucParser _raucParser;
        private readonly FWConfigXmlParser _xmlParser;
        private readonly ILogger<FirmwareMetadataProvider> _logger;
        private readonly FirmwareManagementConfig _config;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly RaucbCache _raucbCache;
        private readonly WgzCache _wgzCache;
        private readonly ICommunicationFactory _httpFactory;

        /// <summary>
        /// Each refresh replaces this list as a whole rather than changing it in place. Code
        /// holding the previous reference keeps a consistent snapshot. Until the first refresh the
        /// list is empty, so every actuality lookup returns Unknown.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FWFileMeta> MetaStoreWGZ { get; private set; }
            = [];
        public System.Collections.Generic.IReadOnlyList<FWFileMeta> MetaStoreRAUCB { get; private set; }
            = [];
        /// <summary>
        /// UTC start time of the last refresh. MinValue lets the first RefreshAsync call always
        /// proceed.
        /// </summary>
        private DateTime _lastSync = DateTime.MinValue;
        /// <summary>
        /// A count of 1 makes the refresh body mutually exclusive.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public FirmwareMetadataProvider(FWFileWgzParser wgzParser, FWFileRaucParser raucParser, FWConfigXmlParser xmlParser, RaucbCache raucbCache, WgzCache wgzCache, IServiceScopeFactory serviceScopeFactory, IOptions<FirmwareManagementConfig> cfg, ICommunicationFactory httpFactory, ILogger<FirmwareMetadataProvider> logger)
        {
            _wgzParser = wgzParser;
            _raucParser = raucParser;
            _xmlParser = xmlParser;
            _raucbCache = raucbCache;
            _wgzCache = wgzCache;
            _scopeFactory = serviceScopeFactory;
            _config = cfg.Value;
            _httpFactory = httpFactory;
            _logger = logger;
        }

        /// <summary>
        /// A failed download is only logged. Parsing then continues with whatever file sits at
        /// ConfigXmlLocal, which may come from an earlier successful download.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshWgzXmlConfigAsync(System.Threading.CancellationToken ct)
        {
            _logger.LogInformation("Refreshing WGZ XML metadata…");
            if (!await DownloadXmlConfigAsync(ct)) { _logger.LogWarning("Failed to download firmware XML file."); }

            string xmlPath = _config.ConfigXmlLocal;
            if (!File.Exists(xmlPath))
            {
                _logger.LogWarning("No XML file found at {Path} after download.", xmlPath);
                MetaStoreWGZ = [];
                return;
            }

            try
            {
                var xml = await _xmlParser.ParseAndGetServerFWVersions(xmlPath);
                if (xml?.Files == null)
                {
                    _logger.LogWarning("XML parsed successfully but contained no firmware records.");
                    MetaStoreWGZ = [];
                }
                else
                {
                    // The download URL is plain string concatenation, so BaseUrl must already end
                    // with its separator: a base ending in "/" plus "a.wgz" gives ".../a.wgz". If
                    // FirmwareVersion.Parse throws, the catch below empties the list.
                    MetaStoreWGZ = [.. xml.Files.Select(f => new FWFileMeta
                    {
                        IsRaucb = false,
                        DeviceTypes = f.DeviceTypes,
                        FileName = f.FileName,
                        FWGroup = f.FWGroup,
                        FWType = f.FWType,
                        Version = Versioning.FirmwareVersion.Parse(f.Version),
                        DownloadUrl = xml.BaseUrl + f.FileName
                    })];

                    _logger.LogInformation("Parsed {Count} WGZ firmware entries.", MetaStoreWGZ.Count);
                }

                // Runs after any successful parse, including one with no records. With an empty
                // list, every cached WGZ file is rated Unknown.
                foreach (var file in _wgzCache.All)
                {
                    file.VersionActuality = ComputeActuality(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse WGZ XML file at {Path}", xmlPath);
                MetaStoreWGZ = [];
            }
        }

        /// <summary>
        /// Writes to a ".tmp" sibling and replaces the destination only after the whole body is
        /// saved, so a broken transfer leaves an existing catalogue intact. It makes up to two
        /// attempts, 700 ms apart, and returns true or false. Cancellation during the first attempt
        /// surfaces as an exception from the delay; during the second attempt it returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DownloadXmlConfigAsync(CancellationToken ct = default)
        {
            var url = _config.ConfigXmlURL;
            var dest = _config.ConfigXmlLocal;
            var tmp = dest + ".tmp";

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Removes a temporary file left over from an interrupted earlier run, so the fresh
            // download starts clean.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }

            _logger.LogInformation("Starting download of firmware XML from {Url}", url);

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // HttpClient wird pro Versuch neu erzeugt
                    using var client = _httpFactory.CreateHttpClient();
                    _logger.LogDebug("Attempt {Attempt}: Downloading XML to temporary file {Path}", attempt, tmp);
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // response in memory.
                    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();

                    await using var input = await response.Content.ReadAsStreamAsync(ct);
                    // The output stream is closed in its own block so the handle is released
                    // before the file is copied and moved.
                    await using (var output = File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await input.CopyToAsync(output, ct);
                    }

                    // Development path
                    if (!EnvironmentHelper.IsProduction)
                    {
                        var projectDataPath = Path.Combine(EnvironmentHelper.ProjectPath, "Data");
                        Directory.CreateDirectory(projectDataPath);
                        var projectFilePath = Path.Combine(projectDataPath, Path.GetFileName(dest));
                        File.Copy(tmp, projectFilePath, overwrite: true);
                    }

                    // File.Move(source, dest) fails when the target exists, so the old catalogue
                    // is deleted first.
                    if (File.Exists(dest))
                        File.Delete(dest);

                    File.Move(tmp, dest);
                    _logger.LogInformation("Firmware XML downloaded and stored at {Path}", dest);
                    return true;
                }
                catch (Exception ex)
                {
                    // The first failure waits and retries. The second failure ends the method with
                    // false and no exception.
                    if (attempt == 2)
                    {
                        _logger.LogError(ex, "Final attempt failed. Unable to download firmware XML.");
                        return false;
                    }

                    _logger.LogWarning(ex, "Download attempt {Attempt} failed; retrying in 700ms…", attempt);
                    await System.Threading.Tasks.Task.Delay(700, ct);
                }
            }

            return false;
        }

        /// <summary>
        /// Fetches the latest RAUCB versions through an IFpMgmtHttpClient resolved from a new
        /// scope, which is disposed when the try block ends. On success it also writes the response
        /// as indented JSON to UpdateInfoLocal, so later runs have a fallback.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshRaucbApiConfigAsync(CancellationToken ct)
        {
            _logger.LogInformation("Refreshing RAUCB firmware metadata...");

            List<ApiFirmwareInfo> updateMetas;

            try
            {
                _logger.LogDebug("Querying update-management API for latest RAUCB versions...");
                using var scope = _scopeFactory.CreateScope();
                var http = scope.ServiceProvider.GetRequiredService<IFpMgmtHttpClient>();
                updateMetas = await http.GetLatestVersions();
                _logger.LogInformation("Successfully fetched {Count} RAUCB entries from API.", updateMetas.Count);

                // Serialisiere die bereits abgerufenen Daten in die lokale UpdateInfo-Datei
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(updateMetas, Newtonsoft.Json.Formatting.Indented);
                // A failure while writing this file also lands in the catch below. The method then
                // reloads the list from the local file instead of using the data just fetched.
                File.WriteAllText(_config.UpdateInfoLocal, json);

                if (!EnvironmentHelper.IsProduction)
                {
                    var projectDataPath = Path.Combine(EnvironmentHelper.ProjectPath, "Data");
                    Directory.CreateDirectory(projectDataPath);

                    var projectFilePath = Path.Combine(projectDataPath, Path.GetFileName(_config.UpdateInfoLocal));
                    File.Copy(_config.UpdateInfoLocal, projectFilePath, overwrite: true);
                    _logger.LogDebug("Saved development copy of RAUCB metadata to {Path}", projectFilePath);
                }
            }
            catch (Exception ex)
            {
                // HTTP errors and all other errors take the same fallback; only the log message
                // differs. A missing file or invalid JSON empties the list, and a JSON literal
                // null yields an empty list.
                if (ex is HttpRequestException)
                {
                    _logger.LogWarning("HTTP error occurred while fetching RAUCB metadata. Falling back to local file {LocalFile}.",
                        _config.UpdateInfoLocal);
                    try
                    {
                        if (!File.Exists(_config.UpdateInfoLocal))
                        {
                            _logger.LogError("Local fallback file {LocalFile} does not exist. RAUCB metadata unavailable.",
                                _config.UpdateInfoLocal);
                            MetaStoreRAUCB = [];
                            return;
                        }

                        var json = File.ReadAllText(_config.UpdateInfoLocal);
                        updateMetas = JsonConvert.DeserializeObject<List<ApiFirmwareInfo>>(json) ?? [];
                        _logger.LogInformation("Loaded {Count} RAUCB entries from fallback local file.", updateMetas.Count);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Failed to parse fallback RAUCB metadata file {LocalFile}.",
                            _config.UpdateInfoLocal);
                        MetaStoreRAUCB = [];
                        return;
                    }
                }
                else
                {
                    _logger.LogWarning(ex, "General error, while fetching RAUCB metadata from API. Falling "
                        + "back to local file {LocalFile}.", _config.UpdateInfoLocal);
                    try
                    {
                        if (!File.Exists(_config.UpdateInfoLocal))
                        {
                            _logger.LogError("Local fallback file {LocalFile} does not exist. RAUCB metadata unavailable.",
                                _config.UpdateInfoLocal);
                            MetaStoreRAUCB = [];
                            return;
                        }

                        var json = File.ReadAllText(_config.UpdateInfoLocal);
                        updateMetas = JsonConvert.DeserializeObject<List<ApiFirmwareInfo>>(json) ?? [];
                        _logger.LogInformation("Loaded {Count} RAUCB entries from fallback local file.", updateMetas.Count);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Failed to parse fallback RAUCB metadata file {LocalFile}.",
                            _config.UpdateInfoLocal);
                        MetaStoreRAUCB = [];
                        return;
                    }
                }
            }

                try
                {
                    // Null Compatibles become an empty list, so the Contains lookup in
                    // ComputeRaucbActuality needs no null check. The version combines the Version
                    // and Build fields.
                    MetaStoreRAUCB = [.. updateMetas.Select(i => new FWFileMeta
                    {
                        IsRaucb = true,
                        Compatibles = i.Compatibles ?? [],
                        VerityHash = i.VerityHash,
                        Version = FirmwareVersion.Parse(i.Version, i.Build),
                        DownloadUrl = i.DownloadPath
                    })];
                    _logger.LogInformation("RAUCB metadata prepared: {Count} entries.", MetaStoreRAUCB.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while transforming RAUCB metadata.");
                    MetaStoreRAUCB = [];
                    return;
                }

                // Cached RAUCB files are re-rated only when the transform above succeeded.
                foreach (var file in _raucbCache.All)
                {
                    file.VersionActuality = ComputeActuality(file);
                }
                _logger.LogDebug("Updated VersionActuality for cached RAUCB files.");
        }
        /// <summary>
        /// The interval check happens before the lock is taken, so callers that pass it together
        /// both refresh, one after the other. For example, with SyncFWFilesFrequencyInMin = 30 and
        /// the last sync 10 minutes ago, the call returns at once. With 0 it never skips.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshAsync(CancellationToken ct = default)
        {
            var interval = TimeSpan.FromMinutes(_config.SyncFWFilesFrequencyInMin);
            if (DateTime.UtcNow - _lastSync < interval)
            {
                _logger.LogDebug("Skipping metadata refresh; last performed at {LastSync}", _lastSync);
                return;
            }

            await _refreshLock.WaitAsync(ct);
            try
            {
                _logger.LogInformation("Starting firmware metadata refresh…");
                // The timestamp is set before the work starts, so a refresh that fails still
                // counts toward the throttling interval.
                _lastSync = DateTime.UtcNow;

                // The token reaches only the WGZ XML download; cancelling it does not stop the
                // RAUCB step.
                await RefreshWgzXmlConfigAsync(ct);
                await RefreshRaucbApiConfigAsync(ct);

                _logger.LogInformation("Metadata refresh completed: {Wgz} WGZ entries, {Raucb} RAUCB entries.",
                    MetaStoreWGZ.Count, MetaStoreRAUCB.Count);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Picks the highest version among catalogue entries with the same FWType and compares the
        /// given version against it. If the catalogue has no entry of that type, the result is
        /// Unknown.
        /// </summary>
        private VersionActuality ComputeWgzActuality(int fwType, string version)
        {
            var newest = MetaStoreWGZ
                .Where(x => x.FWType == fwType)
                .OrderByDescending(x => x.Version, FirmwareVersionComparer.Instance)
                .FirstOrDefault();

            if (newest == null)
                return VersionActuality.Unknown;

            return FirmwareVersionComparer.CompareActuality(FirmwareVersion.Parse(version), newest.Version);
        }

        /// <summary>
        /// A null or empty model list gives Unknown. Otherwise only the first model, lowercased, is
        /// matched against each entry's Compatibles, and the newest match is the reference.
        /// </summary>
        private VersionActuality ComputeRaucbActuality(List<string> models, string version, string? build = null)
        {
            if (models == null || models.Count == 0)
            {
                return VersionActuality.Unknown;
            }

            // Nur das erste Model wird fuer den Vergleich verwendet
            var model = models.First()
                .ToLowerInvariant();

            var newest = MetaStoreRAUCB
                .Where(x => x.Compatibles.Contains(model))
                .OrderByDescending(x => x.Version, FirmwareVersionComparer.Instance)
                .FirstOrDefault();

            if (newest == null)
            {
                return VersionActuality.Unknown;
            }

            return FirmwareVersionComparer.CompareActuality(
                FirmwareVersion.Parse(version, build),
                newest.Version);
        }

        /// <summary>
        /// Routes to the WGZ or RAUCB comparison; RAUCB files also pass their build number.
        /// </summary>
        private VersionActuality ComputeActuality(FWFile file)
        {
            if (file.IsRaucb)
            {
                return ComputeRaucbActuality(file.Models, file.Version, file.BuildNumber);
            }
            else
            {
                return ComputeWgzActuality(file.FWType, file.Version);
            }
        }

        /// <summary>
        /// The file name only decides which parsers are tried. A name containing ".raucb" skips the
        /// WGZ parser, one containing ".wgz" skips the RAUCB parser, and a name with neither tries
        /// RAUCB first, then WGZ. Contains is used, not EndsWith, so "x.wgz.bak" counts as WGZ,
        /// while a name containing both extensions tries neither parser and throws
        /// InvalidDataException.
        /// </summary>
        public FWFile Parse(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Firmware file not found.", filePath);
            }

            var fileName = Path.GetFileName(filePath);
            _logger.LogDebug("Parsing firmware file: {File}", fileName);

            bool isWgz = fileName.Contains(".wgz", StringComparison.OrdinalIgnoreCase);
            bool isRaucb = fileName.Contains(".raucb", StringComparison.OrdinalIgnoreCase);

            if (!isWgz)
            {
                try
                {
                    var parsedRauc = _raucParser.Parse(filePath);
                    var actuality = ComputeRaucbActuality(parsedRauc.Compatible, parsedRauc.Version, parsedRauc.Build);
                    // Builds the file from the name, the directory and the RAUCB parse result,
                    // carrying the actuality computed just above.
                    FWFile file = new FWFile(fileName, Path.GetDirectoryName(filePath)!, parsedRauc, actuality);
                    return file;
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "RAUCB parsing failed for {File}; will attempt WGZ parser next.", fileName);
                }
            }

            if (!isRaucb)
            {
                try
                {
                    var parsedWgz = _wgzParser.GetFWFileInfo(filePath);
                    // A null result from the WGZ parser is treated like a failure and falls
                    // through to the error below.
                    if (parsedWgz != null)
                    {
                        var actuality = ComputeWgzActuality(parsedWgz.FWType, parsedWgz.Version);
                        // The WGZ parser returns the FWFile itself, so actuality is set on that
                        // object before it is returned.
                        parsedWgz.VersionActuality = actuality;
                        return parsedWgz;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "WGZ parsing failed for {File}.", fileName);
                }
            }
            // Kein Parser war erfolgreich -> Datei ungültig
            _logger.LogError("Unrecognized firmware file format for {File}", fileName);
            throw new InvalidDataException("Unrecognized firmware file format: " + filePath);
        }
    }
}
