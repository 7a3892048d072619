/*
 * Maps each canonical CommResults value to short English text for messages. The switch matches on
 * the numeric value, so an alias gets the same text as its canonical member.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public static class CommResultsExtensions
    {
        public static string ToString(this CommResults result)
        {
            switch (result)
            {
                case CommResults.NoError: return "No error";
                case CommResults.Err_Connection: return "Connection";
                case CommResults.Err_Application: return "Application";
                case CommResults.Err_Protocol: return "Protocol";
                case CommResults.Err_NotSupported: return "Not supported";
                case CommResults.Err_USBStickAndView: return "USB stick and view";
                case CommResults.Err_AuthRequired: return "Authentication required";
                case CommResults.Err_Streaming: return "Streaming";
                case CommResults.Err_PowerOff: return "Power off";
                case CommResults.Err_SIPAuthBusy: return "SIP authentication busy";
                case CommResults.Err_SIPAuthRequired: return "SIP authentication required";

            }
            // Reached for Busy (-11), Timeout (-12), IGNORE (-13) and any cast integer with no
            // case, such as (CommResults)(-20).
            return "Unknown error";
        }
    }
}
