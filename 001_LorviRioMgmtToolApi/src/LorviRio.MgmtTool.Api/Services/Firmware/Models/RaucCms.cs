namespace LorviRio.MgmtTool.Api.Services.Firmware.Models
{
    /// <summary>
    /// The manifest of a raucb bundle, as signed in its CMS
    /// </summary>
    public class RaucCms
    {
        /// <summary>
        /// [update] compatible, lower case
        /// </summary>
        public List<string> Compatible { get; set; } = [];

        /// <summary>
        /// [update] version, without a leading "V"
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// [update] build
        /// </summary>
        public string Build { get; set; }

        /// <summary>
        /// [bundle] verity-hash (64 hex digits), which identifies the bundle
        /// </summary>
        public string VerityHash { get; set; }
    }
}
