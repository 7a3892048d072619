/*
 * Settings transfer for devices. It reads settings groups, downloads and uploads settings, and
 * converts between packs, archives and tar streams. It also imports and exports templates. Data
 * moves between these steps as streams: ParseSettingsArchive and ExtractDescriptiveSettingsArchive
 * read a MemoryStream, while CreateSettingsTar, DownloadPF1Settings and Export produce one.
 */
using System.IO;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceSettingsService {
    Task<DeviceSettingsGroup> GetSettingsGroups(Device device);
    Task<SettingsGroup> GetDescriptiveSettingsGroups(Device device);
    DeviceSettingsGroupDto GetSettingsGroupsFromTemplate(DeviceSettingsWrapper templateWrapper);

    /// <summary>
    /// Two overloads take the same root DTO; one identifies the device type by its id, the other by
    /// the DeviceType object.
    /// </summary>
    void SetExpanded(DeviceSettingsGroupDto root, int deviceTypeId);
    void SetExpanded(DeviceSettingsGroupDto root, DeviceType deviceType);

    Task<DeviceSettingsPack> GetTemplateSettingsPack(string deviceId, DeviceSettingsGroupType[] types);

    Task<MemoryStream> DownloadPF1Settings(string deviceId);
    MemoryStream CreateSettingsTar(DeviceSettingsPack settingsPack);
    MemoryStream CreateSettingsTar(SettingsArchive archive, bool discardUnkown);
    /// <summary>
    /// deviceTypeId and fw tie the parsed pack to a device type and firmware version, and
    /// discardUnknown is passed through as given.
    /// </summary>
    DeviceSettingsPack ParseSettingsArchive(MemoryStream srcMemoryStream, bool isAlreadyDecrypted, bool discardUnknown, int deviceTypeId, string fw);
    SettingsArchive ExtractDescriptiveSettingsArchive(MemoryStream cipherStream);

    DeviceSettingsPack MergeSettings(DeviceSettingsPack sourceTemplate, DeviceSettingsPack target);

    Task<DeviceSettingsPack> DownloadSettings(string deviceId, bool discardUnknown);

    Task<SettingsArchive> DownloadDescriptiveSettings(Device dev, bool discardUnknown);

    /// <summary>
    /// Uploads a parsed pack with a restore action, while UploadPf1Settings below sends raw bytes
    /// instead; both report success as a bool.
    /// </summary>
    Task<bool> UploadSettings(string deviceId, DeviceSettingsPack settings, CBSystemRestoreAction restoreAction);
    Task<bool> UploadPf1Settings(string deviceId, byte[] settingsBytes);

    SettingsTemplate Import(Stream importStream);
    MemoryStream Export(SettingsTemplate template);

    Task<bool> ApplySettingsArchive(Device device, SettingsArchive extractedTemplate);
    bool ShouldUseRollbackOption(DeviceSettingsPack settingsPack);
}
