/*
 * Pairs an archive file name with its raw bytes.
 */
using System.Diagnostics;

namespace LorviRio.MgmtTool.Api.Models.Meta;

[DebuggerDisplay("{Name, nq}")]
public class SettingsArchiveFile
{
    public string Name { get; set; }

    public byte[] Content { get; set; }
}
