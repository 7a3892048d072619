namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// A known firmware version, flagged when it is the most recent one.
    /// </summary>
    public class FWVersionDto
    {
        public string Version { get; set; }

        /// <summary>
        /// True for the most recent version
        /// </summary>
        public bool CurrentVersion { get; set; }
    }
}
