/*
 * Checks in the background whether a newer release has been published and keeps the result for
 * callers. Trigger starts a check only when none is running for this instance and the configured
 * number of seconds has passed since the last recorded check. The check loads an XML update
 * description from a local path or over HTTP and builds a changelog and a platform-specific
 * download URL. It then compares the newest listed version with the executing assembly's version.
 * A newer version is kept and returned by GetAvailableVersion; any other outcome clears it.
 */
using System.Net.Http.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services;

public class UpdateService : MtBaseService, IUpdateService, ITriggeredService
{
    private readonly MaintenanceConfig _config;
    private static object _lockObj = new();
    private bool _isCurrentlyActive;
    private DateTime _lastChecked;
    private readonly ICommunicationFactory _communicationFactory;

    public UpdateService(ILogger<UpdateService> logger, IOptions<MaintenanceConfig> config , ICommunicationFactory communicationFactory)
        : base(logger)
    {
        _config = config.Value;
        _communicationFactory = communicationFactory;
    }

    protected virtual string GetPlatform()
    {
        return EnvironmentHelper.Platform;
    }

    public void Trigger()
    {
        lock (_lockObj)
        {
            // The flag is set inside the lock, so a second Trigger arriving before the background
            // task finishes returns here.
            if (_isCurrentlyActive || !IsTime2Check())
            {
                return;
            }

            _isCurrentlyActive = true;
        }

        // The task is not awaited; CheckUpdateAvailability resets the active flag when it ends.
        Task.Run(async () => {
            var currentVersion = GetExecutionVersion();
            await CheckUpdateAvailability(currentVersion);
        });
    }

    private bool IsTime2Check()
    {
        // _lastChecked starts at DateTime.MinValue, so the first trigger always checks; with
        // UpdateCheckFrequency 3600 later checks run at most hourly.
        return DateTime.Now - _lastChecked > TimeSpan.FromSeconds(_config.UpdateCheckFrequency);
    }

    private async Task CheckUpdateAvailability(Version? currentVersion)
    {
        // Up to two attempts; finally runs before the loop increment, so the time is recorded on
        // success (i forced to 2) or after the second failure, but not after a first failure.
        for (var i = 1; i <= 2; i++)
        {
            var now = DateTime.Now;
            try
            {
                var onlineUpdates = await GetUpdateInfo();
                Version onlineVersion = null;
                // When a check is skipped or parsing fails, onlineVersion stays null, so the log
                // below prints it empty.
                if (onlineUpdates is not null && currentVersion is not null
                    && Version.TryParse(onlineUpdates.Version, out onlineVersion) && currentVersion < onlineVersion)
                {
                    _logger.LogInformation($"New version <{onlineVersion}> is online available. Current version: <{currentVersion}>");
                    _onlineFile = onlineUpdates;
                }
                else
                {
                    if (_onlineFile != null)
                    {
                        _logger.LogInformation($"An update to <{_onlineFile.Version}> seems to have been reverted -> current official version now is <{onlineVersion}>, current installed is <{currentVersion}>." );
                    }

                    _onlineFile = null;
                }

                i = 2;
                break;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error checking for updates of vSolutionLinkPro");
            }
            finally
            {
                if (i == 2)
                {
                    _lastChecked = now;
                }
            }
        }

        lock (_lockObj)
        {
            _isCurrentlyActive = false;
        }
    }

    private static Version? GetExecutionVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version;
    }


    private async Task<UpdateInfo?> GetUpdateInfo()
    {
        var content = await DownloadUpdateInfo();
        if (content is null || content.Length <= 0)
        {
            return null;
        }
        return ParseUpdateInfo(content, EnvironmentHelper.Platform, EnvironmentHelper.ServiceHosted);
    }

    private async Task<MemoryStream?> DownloadUpdateInfo()
    {
        var ms = new MemoryStream();
        //first try as online URL (both: GoogleDrive or Dropbox)
        var url = _config.UpdateInfoURL.StartsWith("http") ? _config.UpdateInfoURL : Path.GetFullPath(_config.UpdateInfoURL);
        _logger.LogDebug("Download UpdateInfo from <" + url + ">");
        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
        {
            // Local and file URIs are read from disk instead of being requested over HTTP.
            if (!uri.IsAbsoluteUri || uri.IsFile)
            {
                var fileContent = await File.ReadAllBytesAsync(url);
                await ms.WriteAsync(fileContent);
                return ms;
            }
            using var client = _communicationFactory.CreateHttpClient();
            var response = await client.GetAsync(uri);
            var content = await response.Content.ReadAsByteArrayAsync();
            await ms.WriteAsync(content);
        }
        else
        {
            _logger.LogError("Failed to create uri from path <" + url + "> for downloading update-info");
        }

        // The stream is left positioned at its end; ParseUpdateInfo rewinds it. An empty stream
        // makes GetUpdateInfo return null.
        return ms;
    }

    /// <summary>
    /// For example "windows" with isService true gives "Setup.exe"; any platform not listed throws.
    /// </summary>
    protected string GetPlatformSpcificFileEnding(string platform, bool isService)
    {
        switch (platform)
        {
            case "linux":
                return "_Linux.tar.gz";
            case "macos":
                return isService ? "Setup.pkg" : "_macOS.tar.gz";
            case "windows":
                return isService ? "Setup.exe" : "_WebServer_IIS.zip";
            default:
                throw new ArgumentException("Cannot determine file-suffix for platform <" + platform + ">.");
        }
    }

    protected UpdateInfo? ParseUpdateInfo(Stream stream, string platform, bool isService)
    {
        var info = new UpdateInfo();

        stream.Position = 0;    //rewind
        var doc = XElement.Load(stream);

        // First throws if the element is absent; CheckUpdateAvailability catches and logs it.
        info.DownloadPage = doc.Descendants("DownloadPage").First().Value;
        var platformFileEnding = GetPlatformSpcificFileEnding(platform, isService);
        info.Url = doc.Descendants("DownloadBaseUrl").First().Value + "vSolutionLinkPro" + platformFileEnding;

        // Only Version elements under the first General element are read, each with its Change
        // texts.
        var versions = doc.Descendants("General").First().Descendants("Version").ToList();
        var changlogs = new List<VersionInfo>();
        foreach (var v in versions)
        {
            var versionNr = v.Attribute("nr")?.Value;
            var changes = new VersionInfo();
            changes.Version = versionNr;
            foreach (var ch in v.Descendants("Change"))
            {
                changes.Changes.Add(ch.Value);
            }

            changlogs.Add(changes);
        }

        // Sorting parses each "nr" attribute, so "1.10" ranks above "1.9"; a missing or malformed
        // number throws. The highest entry becomes the offered version.
        info.Changelog = changlogs.OrderByDescending(versionInfo => new Version(versionInfo.Version)).ToList();
        info.Version = info.Changelog.FirstOrDefault()?.Version;
        return info;
    }

    private UpdateInfo? _onlineFile;
    public UpdateInfo? GetAvailableVersion()
    {
        return _onlineFile;
    }

}
