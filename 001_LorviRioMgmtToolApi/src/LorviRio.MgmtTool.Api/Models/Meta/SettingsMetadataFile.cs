using System.Diagnostics;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// A file of a descriptive settings archive, as described in its metadata
/// </summary>
[DebuggerDisplay("{Path, nq}, {Type, nq}")]
public class SettingsMetadataFile
{
    public string Path { get; set; }

    public SettingsFileType Type { get; set; }
}
