using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// A firmware file offered online: a wgz entry of the firmware XML or a raucb entry of the FPMgmt firmware API
    /// </summary>
    public class FWFileMeta
    {
        public bool IsRaucb { get; set; }
        public string FileName { get; set; }
        public int FWType { get; set; }
        public int FWGroup { get; set; }
        public List<string> DeviceTypes { get; set; } = [];
        public FirmwareVersion Version { get; set; }
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Compatible models of a raucb bundle (lower case)
        /// </summary>
        public List<string> Compatibles { get; set; } = [];
        public string VerityHash { get; set; }
    }
}
