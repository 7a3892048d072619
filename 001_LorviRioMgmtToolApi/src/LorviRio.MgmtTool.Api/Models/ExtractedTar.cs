using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// The files of an extracted (decrypted) settings archive
    /// </summary>
    public class ExtractedTar
    {
        /// <summary>
        /// The caller fills this list. IsDescriptive rescans it on every access and is false while
        /// the list is empty.
        /// </summary>
        public List<ExtractedTarContentFile> Files { get; } = new List<ExtractedTarContentFile>();

        /// <summary>
        /// True if the archive describes its settings itself (PF4/PF5)
        /// </summary>
        public bool IsDescriptive => Files.Any(x => x.Name == SettingsConst.DESCRIPTIVE_META_FILE);
    }
}
