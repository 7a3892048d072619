/*
 * Builds a tree of groups that hold setting definitions. Parent is kept out of the JSON, so it has
 * to be set again after deserializing.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// Group of a descriptive settings archive, as the device describes it in its metadata
/// </summary>
[DebuggerDisplay("{Name, nq}, Childs: {Groups != null ? Groups.Count : 0, nq}")]
public class SettingsGroup
{
    public string Name { get; set; }

    public List<SettingsGroup> Groups { get; set; } = new();

    public List<SettingDefinition> Settings { get; set; } = new();

    [JsonIgnore]
    public SettingsGroup Parent { get; set; }

    public string Translation { get; set; }

    public bool Selected { get; set; }

    public void DeepTraverse(GroupNodeTraversed actionDelegate)
    {
        DeepTraverse(this, actionDelegate);
    }

    /// <summary>
    /// Walks the tree pre-order, so a group is seen before its children. A true result from the
    /// delegate stops the whole walk because Any short-circuits, and the method returns true only
    /// when stopped early.
    /// </summary>
    private static bool DeepTraverse(SettingsGroup group, GroupNodeTraversed preDelegate)
    {
        if (preDelegate != null && preDelegate.Invoke(group))
        {
            return true;
        }

        return group.Groups != null && group.Groups.Any(child => DeepTraverse(child, preDelegate));
    }
}
