/*
 * Settings backup files kept per device id: files are added with a firmware version and feature
 * pack, deleted by version and creation time, and listed. A device's backup directory is
 * reorganized against a maximum file count.
 */
using System;
using System.Collections.Generic;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface ISettingsFileService
    {
        void Init();
        List<SettingsFile> GetBackups(string deviceId);
        bool AddFile(string deviceId, string fwVersion, CBFeaturePack featurePack, byte[] settingsData);
        bool DeleteFile(string deviceId, string fwVersion, DateTime created);
        bool ReorganizeBackupDirectory(string deviceId, int maxBackupFileCount);
    }
}
