/*
 * Keeps an in-memory list of encrypted settings backups stored as files under a configured local
 * directory, with one subfolder per device. Init scans those folders on a background task to fill
 * the list. AddFile, DeleteFile and ReorganizeBackupDirectory change the disk and the list
 * together, while GetBackups reads only from the list. Every access to the shared list takes a
 * lock on its SyncRoot. Each backup is named from its firmware version and a timestamp string, and
 * may have a sidecar ".meta" JSON file holding its feature pack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Settings.Metadata;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Settings;

/// <summary>
/// list an read settings
/// </summary>
public class SettingsFileService : MtBaseService, ISettingsFileService
{
    #region Private 

    private readonly SettingsManagementConfig _options;
    /// <summary>
    /// Starts empty and is filled only by Init, AddFile and the removals in DeleteFile and
    /// ReorganizeBackupDirectory.
    /// </summary>
    private List<SettingsFile>? _fileCache = new List<SettingsFile>();


    //
    // Constants
    //

    private const string SETTINGS_FILE_PATTERN = @"settings_(\d\.\d\d[a-zA-Z])_(\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2})\.enc";

    #endregion


    public SettingsFileService(ILogger<SettingsFileService> logger, IOptions<SettingsManagementConfig> options) : base(logger)
    {
        // The options value is captured once here, and every path below is built from its
        // LocalDirectory.
        _options = options.Value;
    }

    #region Public 
    public void Init()
    {
        // The scan is not awaited, so Init returns at once and GetBackups can see fewer entries
        // until the task has finished.
        Task.Factory.StartNew(() =>
        {
            var files = GetLocalSettingsFiles();
            lock (((ICollection)_fileCache).SyncRoot)
            {
                // The scan runs outside the lock, so AddFile may already have cached a file it
                // finds; comparing paths keeps such files from being listed twice.
                _fileCache.AddRange(files.Where(f => !_fileCache.Any(c => c.Path == f.Path)));
            }
        });
    }

    public List<SettingsFile> GetBackups(string? deviceId)
    {
        var backups = new List<SettingsFile>();
        lock (((ICollection)_fileCache).SyncRoot)
        {
            // Only entries whose DeviceId equals the argument are kept, so a null deviceId yields
            // an empty list. The result is sorted newest first and is a new list, so callers can
            // enumerate it without holding the lock.
            backups = _fileCache
                .Where(file => file.DeviceId.Equals(deviceId))
                .OrderByDescending(file => file.Created).ToList();
        }
        return backups;
    }

    public bool AddFile(string deviceId, string fwVersion, CBFeaturePack featurePack, byte[] settingsData)
    {
        try
        {
            // ensure directory exist
            var path = Path.Combine(_options.LocalDirectory, deviceId);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // The timestamp is formatted once and reused for both file names and for the cached
            // Created value, which is parsed back from the same text that names the file.
            var timestampString = DateTimeHelper.ToString(DateTime.Now);
            var filepath = Path.Combine(path, GetBackupFileName(timestampString, fwVersion));

            //
            // add settings file
            //
            if (File.Exists(filepath))
            {
                // A backup whose firmware version and timestamp string match an existing file is
                // rejected rather than overwritten.
                _logger.LogWarning("AddFile: Settings-Backup <" + filepath + "> already exists.");
                return false;
            }
            File.WriteAllBytes(filepath, settingsData);

            // add metadata
            var metadataFilePath = Path.Combine(path, GetBackupFileName(timestampString, fwVersion, metadata: true));
            var metadata = new FullBackupMetadata { FeaturePack = featurePack };
            var metadataJson = JsonConvert.SerializeObject(metadata);
            File.WriteAllText(metadataFilePath, metadataJson);

            //
            // update cache
            //
            lock (((ICollection)_fileCache).SyncRoot)
            {
                _fileCache.Add(new SettingsFile(deviceId, DateTimeHelper.ToDateTime(timestampString), fwVersion, featurePack, filepath));
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "AddFile: Failed to add file");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The file name is rebuilt from created through DateTimeHelper, so created must format to
    /// exactly the text the backup was saved under.
    /// </summary>
    public bool DeleteFile(string deviceId, string fwVersion, DateTime created)
    {
        try
        {
            // check directory
            var path = System.IO.Path.Combine(_options.LocalDirectory, deviceId);
            if (!Directory.Exists(path))
            {
                _logger.LogWarning($"Settings-directory for device ${deviceId} not found");
                return false;
            }

            // check file
            var timestampString = DateTimeHelper.ToString(created);
            var filepath = System.IO.Path.Combine(path, GetBackupFileName(timestampString, fwVersion));
            if (!File.Exists(filepath))
            {
                _logger.LogWarning($"Settings-file ${filepath} for device ${deviceId} not found");
                return false;
            }

            // delete file
            File.Delete(filepath);
            _logger.LogInformation($"Settings-file ${filepath} deleted");

            // The metadata sidecar is optional, and its absence does not fail the delete.
            var metadataFilePath = Path.Combine(path, GetBackupFileName(timestampString, fwVersion, metadata: true));
            if (File.Exists(metadataFilePath))
            {
                File.Delete(metadataFilePath);
                _logger.LogInformation($"Settings-Metadatafile ${metadataFilePath} deleted");
            }

            // update cache
            int foundIndex;
            lock (((ICollection)_fileCache).SyncRoot)
            {
                // The comparison uses the formatted timestamp rather than the DateTime, which is
                // the same text the file name was built from.
                foundIndex = _fileCache.FindIndex(f => { return f.DeviceId == deviceId && f.FWVersion == fwVersion && DateTimeHelper.ToString(f.Created) == timestampString; });

                if (foundIndex >= 0)
                    _fileCache.RemoveAt(foundIndex);
            }

            // foundIndex is captured inside the lock so the logging can happen after it is
            // released.
            if (foundIndex >= 0)
            {
                _logger.LogInformation($"Settings-file ${filepath} removed from cache");
            }
            else
            {
                _logger.LogWarning($"Settings-file ${filepath} not found in cache");
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "DeleteFile: Failed to delete settings-file");
            return false;
        }

        return true;
    }

    public bool ReorganizeBackupDirectory(string deviceId, int maxBackupFileCount)
    {
        // A zero or negative limit disables cleanup and still counts as success, as does a missing
        // device folder.
        if (maxBackupFileCount <= 0)
        {
            _logger.LogWarning($"No cleanup of settings-backup folder for device <{deviceId}>. MaxBackupFileCount set to ${maxBackupFileCount}");
            return true;
        }

        var path = System.IO.Path.Combine(_options.LocalDirectory, deviceId);
        if (!Directory.Exists(path))
        {
            _logger.LogWarning($"No cleanup of settings-backup folder for device <{deviceId}>. Folder <{path}> doesn't exist");
            return true;
        }

        try
        {
            // get backup files
            var dirInfo = new DirectoryInfo(path);
            // Only data files are counted here; the ".meta" sidecars are removed alongside their
            // data file.
            var files = dirInfo.GetFiles("*.enc");

            // Calc amounter of files to delate
            var removeFiles = Math.Max(0, files.Length - maxBackupFileCount);
            if (removeFiles == 0)
            {
                _logger.LogInformation($"No cleanup of settings-backup folder required for device <{deviceId}>. {files.Length} / {maxBackupFileCount} files found");
                return true;
            }

            files
               .OrderByDescending(p => p.CreationTime)
               .Skip(maxBackupFileCount)
               .ToList()
               .ForEach(f =>
               {
                   File.Delete(f.FullName);

                   lock (((ICollection)_fileCache).SyncRoot)
                   {
                       // Cache entries are matched by exact path text, so an entry stays cached if
                       // its stored path is spelled differently from FullName.
                       _fileCache.RemoveAll(cacheItem => cacheItem.Path == f.FullName);
                   }

                   // The sidecar name is the data file name plus ".meta", matching
                   // GetBackupFileName.
                   var metadataFilePath = f.FullName + ".meta";
                   if (File.Exists(metadataFilePath))
                       File.Delete(metadataFilePath);
               });

            _logger.LogInformation($"Removed {removeFiles} old backup-files from settings-backup folder <{path}>");
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, $"{nameof(ReorganizeBackupDirectory)}: Failed to cleanup settings-backup folder <{path}> for device <{deviceId}>");
            return false;
        }

        return true;
    }

    #endregion

    #region Private 

    private string GetBackupFileName(string creationTimeString, string fwVersion, bool metadata = false)
    {
        // The result has the form settings_<fwVersion>_<timestamp>.enc. On the next scan it is
        // only recognised if fwVersion and the timestamp fit SETTINGS_FILE_PATTERN; otherwise it
        // is logged and skipped.
        var backupFileName = $"settings_{fwVersion}_{creationTimeString}.enc";

        return metadata ? backupFileName + ".meta" : backupFileName;
    }

    private List<SettingsFile> GetLocalSettingsFiles()
    {
        var settingsFiles = new List<SettingsFile>();
        // Group 1 captures the firmware version and group 2 the timestamp. The pattern is not
        // anchored, so a match anywhere in the file name is accepted.
        var regex = new Regex(SETTINGS_FILE_PATTERN);

        try
        {
            var rootPath = _options.LocalDirectory;
            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            string fileName;
            string fileDeviceId;
            DateTime created;
            foreach (var path in Directory.GetDirectories(rootPath))
            {
                // Subfolders whose path ends in "Templates" are not treated as device folders.
                if (path.EndsWith("Templates"))
                    continue;
                
                foreach (var filepath in Directory.GetFiles(path, "*.enc"))
                {
                    var file = Path.GetFileName(filepath);

                    var match = regex.Match(file);
                    if (match.Success)
                    {
                        var splitFilepath = filepath.Split(new char[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar});
                        // The device id is the name of the folder holding the file, which is the
                        // second-to-last path segment.
                        fileDeviceId = splitFilepath[^2];
                        fileName = match.Groups[1].ToString();
                        created = DateTimeHelper.ToDateTime(match.Groups[2].ToString());
                        CBFeaturePack? featurePack = null;
                        var retreivedFeaturePack = Path.Join(path, file + ".meta");

                        // A missing sidecar, or JSON that deserializes to null, leaves the feature
                        // pack null.
                        if (File.Exists(retreivedFeaturePack))
                        {
                            var metadata = JsonConvert.DeserializeObject<FullBackupMetadata>(File.ReadAllText(retreivedFeaturePack));
                            if (metadata != null)
                                featurePack = metadata.FeaturePack;
                        }

                        _logger.LogDebug($"Found settings file {filepath}: Created on {created} for device {fileDeviceId} with FW {fileName}");

                        var setting = new SettingsFile(fileDeviceId, created, fileName, featurePack, filepath);
                        settingsFiles.Add(setting);
                    }
                    else
                    {
                        _logger.LogError("Can't determine backup info from file " + filepath + " -> Skip it");
                    }
                }
            }
        }
        catch (Exception exp)
        {
            // On any exception, the files collected so far are still returned, so Init can cache a
            // partial list.
            _logger.LogError(exp, "GetLocalSettingsFiles: Failed to get list of available settings files");
        }

        return settingsFiles;
    }

    #endregion
}
