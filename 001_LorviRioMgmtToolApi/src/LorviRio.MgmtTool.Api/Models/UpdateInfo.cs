namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// A newer version of this program, read from the update-info XML
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string DownloadPage { get; set; }
        public List<VersionInfo> Changelog { get; set; } = [];
    }
}
