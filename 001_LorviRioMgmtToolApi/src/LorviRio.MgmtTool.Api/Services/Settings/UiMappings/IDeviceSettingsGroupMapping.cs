/*
 * Declares a per-direction mapping of settings group types, with IsRelevant telling whether a
 * mapping suits a firmware string, device type and direction.
 */
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Settings.UiMappings;

public interface IDeviceSettingsGroupMapping
{
    bool IsRelevant(string fw, string deviceType, MappingDirection direction);
    DeviceSettingsGroupType Map(DeviceSettingsGroupType group, MappingDirection direction);
}

public enum MappingDirection
{
    ToUI,    // Backend → UI
    FromUI   // UI → Backend
}
