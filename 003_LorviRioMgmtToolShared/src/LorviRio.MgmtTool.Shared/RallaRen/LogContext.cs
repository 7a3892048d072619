/*
 * Holds the prefix that RallaRen log lines start with; as a public static field, any change
 * applies everywhere.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public static class LogContext
    {
        public static string LogPrefix = "CB-Debug: ";
    }
}
