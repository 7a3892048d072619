namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// Tells that the firmware versions of a FWType changed (0: raucb or all types)
    /// </summary>
    public class VersionChangedModel
    {
        public VersionChangedModel(int fwType, string version)
        {
            FWType = fwType;
            Version = version;
        }

        public int FWType { get; set; }
        /// <summary>
        /// The version is stored exactly as passed, without parsing or validation.
        /// </summary>
        public string Version { get; set; }
    }
}
