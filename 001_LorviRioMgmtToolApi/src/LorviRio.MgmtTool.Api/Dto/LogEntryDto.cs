using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// A message of the web-app to write to the server log
    /// </summary>
    public class LogEntryDto
    {
        /// <summary>
        /// Severity at which the server writes the message, as a Microsoft.Extensions.Logging
        /// level.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        public string Message { get; set; }
    }
}
