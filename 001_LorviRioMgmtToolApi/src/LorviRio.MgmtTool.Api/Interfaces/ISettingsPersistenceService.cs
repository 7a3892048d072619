/*
 * Saves and reads settings templates. TrySave accepts a pack, an archive or a MemoryStream; the
 * first two return a bool, while the stream overload returns the SettingsTemplate and takes an
 * optional creation time. Reads are made by id, name or device ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface ISettingsPersistenceService
    {
        bool TrySave(string templateName, string fwVersion, int deviceTypeId, DeviceSettingsPack settingsPack);
        bool TrySave(string templateName, string fwVersion, int deviceTypeId, SettingsArchive archive);
        SettingsTemplate TrySave(string templateName, string fwVersion, int deviceTypeId, MemoryStream ms, DateTime? createdAt = null);
        IEnumerable<SettingsTemplate> GetAll();
        IEnumerable<SettingsTemplate> GetTemplatesForDevices(IEnumerable<string> deviceIds);
        SettingsTemplate Get(int templateId);
        DeviceSettingsPack GetSettingsPack(int templateId);
        SettingsArchive GetExtractedSettingsArchive(int templateId);
        DeviceSettingsWrapper GetRawTemplate(int templateId);
        SettingsTemplate GetByName(string templateName);
    }
}
