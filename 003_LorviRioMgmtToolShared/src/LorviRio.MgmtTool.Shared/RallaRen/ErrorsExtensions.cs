/*
 * Turns a RallaRenErrors value into a short fixed English message through one extension method.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public static class ErrorsExtensions
    {
        /// <summary>
        /// Used as error.ToMessage(); every branch returns a string literal, so the result is never
        /// null.
        /// </summary>
        public static string ToMessage(this RallaRenErrors error)
        {
            switch (error)
            {
                case RallaRenErrors.Timeout: return "Timeout";
                case RallaRenErrors.InvalidCommand: return "Invalid command";
                case RallaRenErrors.InvalidParameter: return "Invalid parameter";
                case RallaRenErrors.InvalidLength: return "Invalid length";
                case RallaRenErrors.FIFOFull: return "FIFO full";
                case RallaRenErrors.FWUpdateError: return "Firmware update failed";
                case RallaRenErrors.AccessDenied: return "Access denied";
                case RallaRenErrors.AuthRequired: return "Authentication required";
                case RallaRenErrors.Busy: return "Busy";
                case RallaRenErrors.SIPAuthRequired: return "SIP Authentication required";
                case RallaRenErrors.PowerOff: return "Power off in progress";
                // Any value other than the eleven listed, such as an integer cast to
                // RallaRenErrors with no matching case, ends up here instead of throwing.
                default: return "Unknown error code";
            }
        }
    }
}
