/*
 * Firmware version string paired with a flag marking whether it is the current version, with value
 * equality over both.
 */
using System.Diagnostics;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    [DebuggerDisplay("{Version, nq}, Current: {CurrentVersion, nq}")]
    public class FwVersion
    {
        public string Version { get; set; }
        public bool CurrentVersion { get; set; }

        public FwVersion(string version, bool currentVersion)
        {
            Version = version;
            CurrentVersion = currentVersion;
        }

        /// <summary>
        /// Equal only to another FwVersion with the same CurrentVersion and Version. A null or
        /// non-FwVersion argument gives false, because the CurrentVersion comparison against a null
        /// bool? fails before Version is checked. GetHashCode concatenates the same two values,
        /// e.g. "True1.2".
        /// </summary>
        public override bool Equals(object obj)
        {
            FwVersion other = obj as FwVersion;
            return CurrentVersion.Equals(other?.CurrentVersion) && Version.Equals(other?.Version);
        }

        public override int GetHashCode()
        {
            return $"{CurrentVersion}{Version}".GetHashCode();
        }
    }
}
