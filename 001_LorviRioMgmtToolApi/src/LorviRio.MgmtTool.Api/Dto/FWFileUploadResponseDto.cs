namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Result of a firmware upload: its version, whether it is newest, and size.
    /// </summary>
    public class FWFileUploadResponseDto
    {
        public string Version { get; set; }

        /// <summary>
        /// True if the uploaded file is the most recent version
        /// </summary>
        public bool CurrentVersion { get; set; }
        public long FileSize { get; set; }
    }
}
