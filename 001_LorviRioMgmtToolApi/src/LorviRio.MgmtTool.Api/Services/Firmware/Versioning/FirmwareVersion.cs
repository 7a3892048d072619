namespace LorviRio.MgmtTool.Api.Services.Firmware.Versioning
{
    /// <summary>
    /// A firmware version such as "1.48a" (a leading "V" is ignored), with the build stamp of a raucb bundle if known
    /// </summary>
    public class FirmwareVersion
    {
        private FirmwareVersion(string original, string build)
        {
            Original = original;
            Build = string.IsNullOrWhiteSpace(build) ? null : build.Trim();
        }

        /// <summary>
        /// The version as given
        /// </summary>
        public string Original { get; }
        public string Build { get; }

        /// <summary>
        /// The version without a leading "V", as compared
        /// </summary>
        public string Number => Original.TrimStart('v', 'V');

        /// <summary>
        /// Returns null for an empty version
        /// </summary>
        public static FirmwareVersion Parse(string version, string build = null)
            => string.IsNullOrWhiteSpace(version) ? null : new FirmwareVersion(version.Trim(), build);

        public override string ToString() => Build == null ? Original : $"{Original} ({Build})";
    }
}
