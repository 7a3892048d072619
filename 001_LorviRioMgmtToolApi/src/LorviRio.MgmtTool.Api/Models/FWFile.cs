using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// A firmware file: a .wgz file for a FWType, or a .raucb bundle for the models named in its CMS manifest
    /// </summary>
    public class FWFile
    {
        public FWFile()
        {
        }

        public FWFile(string fileName, string path, RaucCms cmsInfo, VersionActuality versionActuality)
        {
            FileName = fileName;
            Path = path;
            CmsInfo = cmsInfo;
            Version = cmsInfo.Version;
            BuildNumber = cmsInfo.Build;
            VersionActuality = versionActuality;
        }

        public FWFile(string url, RaucCms cmsInfo, VersionActuality versionActuality) : this(System.IO.Path.GetFileName(url), null, cmsInfo, versionActuality)
        {
            Url = url;
        }

        public FWFile(string fileName, string version, int fwType, int fwGroup, string path, List<string> deviceTypes, VersionActuality versionActuality, string buildNumber)
        {
            FileName = fileName;
            Version = version;
            FWType = fwType;
            FWGroup = fwGroup;
            Path = path;
            DeviceTypes = deviceTypes;
            VersionActuality = versionActuality;
            BuildNumber = buildNumber;
        }

        public string FileName { get; set; }

        /// <summary>
        /// Directory of the file; null while the file is not stored locally
        /// </summary>
        public string Path { get; set; }
        public string FullPath => Path == null ? null : System.IO.Path.Combine(Path, FileName);

        /// <summary>
        /// Download location of a file that is not stored locally yet
        /// </summary>
        public string Url { get; set; }
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public int FWType { get; set; }
        public int FWGroup { get; set; }
        public List<string> DeviceTypes { get; set; } = [];
        public VersionActuality VersionActuality { get; set; }

        /// <summary>
        /// Manifest of a raucb bundle; null for a wgz file
        /// </summary>
        public RaucCms CmsInfo { get; set; }
        public bool IsRaucb => CmsInfo != null;

        /// <summary>
        /// Compatible models of a raucb bundle (lower case)
        /// </summary>
        public List<string> Models => CmsInfo?.Compatible;
        public bool IsPF4Supported => Models?.Contains(FWHelper.PF4_MODEL) ?? false;
        public bool IsPF5Supported => Models?.Contains(FWHelper.PF5_MODEL) ?? false;

        public string UniqueKey => IsRaucb ? CmsInfo.VerityHash : $"{FWType:000}_{Version}";

        /// <summary>
        /// Description of a raucb bundle: its file name (without the appended verity hash), version, build and models
        /// </summary>
        public string FullDescription => $"{FileName?.Split('#')[0]} ({Version}, {BuildNumber}; {string.Join(", ", Models ?? [])})";

        public bool IsSameFileName(string fileName) => string.Equals(FileName, fileName, StringComparison.OrdinalIgnoreCase);
    }
}
