using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// Metadata of a descriptive settings archive (<see cref="LorviRio.MgmtTool.Shared.Const.SettingsConst.DESCRIPTIVE_META_FILE"/>):
/// its files and the tree of groups with the settings they hold
/// </summary>
public class SettingsMetadata
{
    public List<SettingsMetadataFile> Files { get; set; } = new();

    public SettingsGroup RootGroup { get; set; } = new();

    /// <summary>
    /// Sets the parent of every group and setting (not part of the json)
    /// </summary>
    public void SetParentReferences()
    {
        RootGroup.DeepTraverse(group =>
        {
            group.Groups?.ForEach(child => child.Parent = group);
            group.Settings?.ForEach(setting => setting.Parent = group);
            return false;
        });
    }

    /// <summary>
    /// Removes all groups which neither hold settings nor (remaining) child groups
    /// </summary>
    public void RemoveUnusedGroups()
    {
        RemoveUnusedGroups(RootGroup);
    }

    private static bool RemoveUnusedGroups(SettingsGroup group)
    {
        group.Groups?.RemoveAll(RemoveUnusedGroups);
        return (group.Groups == null || group.Groups.Count == 0) && (group.Settings == null || group.Settings.Count == 0);
    }

    /// <summary>
    /// Sets the translation of each group found in the language file (group name -> text)
    /// </summary>
    public void ApplyLanguage(Dictionary<string, string> language)
    {
        if (language == null)
        {
            return;
        }

        RootGroup.DeepTraverse(group =>
        {
            if (group.Name != null && language.TryGetValue(group.Name, out var translation))
            {
                group.Translation = translation;
            }

            return false;
        });
    }

    /// <summary>
    /// Copy of the files, groups and setting definitions, to read another archive's settings with
    /// </summary>
    public SettingsMetadata CloneWithoutSettings()
    {
        var clone = JsonConvert.DeserializeObject<SettingsMetadata>(JsonConvert.SerializeObject(this));
        clone.SetParentReferences();
        return clone;
    }

    public IEnumerable<SettingDefinition> GetDefinitions()
    {
        var ret = new List<SettingDefinition>();
        RootGroup.DeepTraverse(group =>
        {
            if (group.Settings != null)
            {
                ret.AddRange(group.Settings);
            }

            return false;
        });
        return ret;
    }
}
