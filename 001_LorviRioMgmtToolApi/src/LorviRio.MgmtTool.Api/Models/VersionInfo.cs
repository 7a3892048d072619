namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// The changes of one version in the update-info XML
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; }
        public List<string> Changes { get; set; } = [];
    }
}
