using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Common
{
    /// <summary>
    /// Where firmware files are stored below FirmwareManagement:LocalDirectory:
    /// wgz files as "{FWType:000}_{original name}_V{version}", raucb bundles in "raucb/" as "{original name}#{verity hash}"
    /// </summary>
    public static class FirmwareFileNames
    {
        public const string RAUCB_DIRECTORY = "raucb";
        private static readonly Regex WgzFilePattern = new(@"([0-9]{3})_(.*)_(V\d\.\d\d[a-zA-Z])$");

        public static string GetTargetPath(string localDirectory, FWFile file, string origFileName)
        {
            var name = Path.GetFileName(origFileName);
            if (file.IsRaucb)
                return Path.Combine(localDirectory, RAUCB_DIRECTORY, $"{name.Split('#')[0]}#{file.UniqueKey}");

            var m = WgzFilePattern.Match(name);
            if (m.Success)
                name = m.Groups[2].Value;
            return Path.Combine(localDirectory, $"{file.FWType:000}_{name}_V{file.Version}");
        }

        /// <summary>
        /// Temporary file of a download, in the directory the file will be stored in
        /// </summary>
        public static string GetTempPath(string localDirectory, bool isRaucb, string fileName)
            => Path.Combine(isRaucb ? Path.Combine(localDirectory, RAUCB_DIRECTORY) : localDirectory, Path.GetFileName(fileName) + ".tmp");
    }
}
