using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Parsers
{
    /// <summary>
    /// The firmware list XML: the base url of the files and the offered wgz files (per FWType newest first)
    /// </summary>
    public class ParsedXmlConfigResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// Ends with "/", so that BaseUrl + FileName is the url of a file
        /// </summary>
        public string BaseUrl { get; set; }
        public List<FWFile> Files { get; set; } = [];
    }
}
