using System.Diagnostics;
using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// A setting described in the metadata of a descriptive settings archive
/// </summary>
[DebuggerDisplay("{Source, nq}: {Key, nq}")]
public class SettingDefinition
{
    public string Key { get; set; }

    /// <summary>
    /// Path of the settings file in the archive which holds the setting
    /// </summary>
    public string Source { get; set; }

    /// <summary>
    /// Device specific setting which is never put into a template
    /// </summary>
    public bool Ignore { get; set; }

    [JsonIgnore]
    public SettingsGroup Parent { get; set; }
}
