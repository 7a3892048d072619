/*
 * Update information: a version, a download URL and a download page, and a changelog of version
 * entries.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class UpdateInfoDto
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string DownloadPage { get; set; }
        public List<VersionInfo> Changelog { get; set; }
    }
}
