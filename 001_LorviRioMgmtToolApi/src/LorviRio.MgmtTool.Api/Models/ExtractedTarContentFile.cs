/*
 * Pairs a file name with its raw bytes, and the debugger shows only the name.
 */
using System.Diagnostics;

namespace LorviRio.MgmtTool.Api.Models
{
    [DebuggerDisplay("{Name, nq}")]
    public class ExtractedTarContentFile
    {
        public string Name { get; set; }

        public byte[] Content { get; set; }
    }
}
