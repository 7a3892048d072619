using System.Diagnostics;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// A setting value read from a settings file of a descriptive settings archive
/// </summary>
[DebuggerDisplay("{Source, nq}: {Key, nq}={Value, nq}")]
public class SettingsArchiveValue
{
    /// <summary>
    /// Path of the settings file in the archive
    /// </summary>
    public string Source { get; set; }

    public string Key { get; set; }

    public string Value { get; set; }

    public SettingDefinition Definition { get; set; }
}
