/*
 * Exception for failed communication with devices that can also carry a CommResults value.
 */
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Exceptions
{
    /// <summary>
    /// Exception occured during rallaren communication to devices.
    /// </summary>
    public class RallaRenCommunicationException : Exception
    {
        /// <summary>
        /// This overload leaves CommResult at its default value.
        /// </summary>
        public RallaRenCommunicationException(string message) : base(message)
        {
        }

        public RallaRenCommunicationException(string message, CommResults commResult) : base(message)
        {
            CommResult = commResult;
        }

        /// <summary>
        /// Has a public setter, so the value can also be filled in after construction.
        /// </summary>
        public CommResults CommResult { get; set; }
    }
}
