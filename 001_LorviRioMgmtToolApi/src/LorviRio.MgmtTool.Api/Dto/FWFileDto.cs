using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class FWFileDto
    {
        public string FileName { get; set; }
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public int FWType { get; set; }
        public int FWGroup { get; set; }
        public bool IsRaucb { get; set; }
        public VersionActuality VersionActuality { get; set; }

        /// <summary>
        /// Names of the device types the file is for (display names for raucb bundles)
        /// </summary>
        public List<string> DeviceTypes { get; set; }
        public string Description { get; set; }
    }
}
