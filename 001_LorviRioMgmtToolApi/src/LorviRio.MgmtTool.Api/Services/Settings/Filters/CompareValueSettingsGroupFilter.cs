using System;
using Microsoft.IdentityModel.Tokens;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Settings.Filters;

/// <summary>
/// When provided set contains the key, which shall have the provided value
/// </summary>
public class CompareValueSettingsGroupFilter
{
    public bool Filter(DeviceSettingsPack allSettings, DeviceSettingsGroup group, string key, string value)
    {
        // Only the first setting matching both group and key is checked.
        var setting = allSettings.Settings.Find(entry => entry.Setting.GroupId.Equals(group.Id) && entry.Setting.Key.Equals(key));
        // Passes when no such setting exists; otherwise the value must match exactly,
        // case-sensitive.
        return (setting == null || setting.Value.Equals(value));
    }
}
