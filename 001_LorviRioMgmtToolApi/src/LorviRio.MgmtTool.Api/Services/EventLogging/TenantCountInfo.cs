/*
 * Pairs an integer count with a flag saying whether notifications are shown.
 */
namespace LorviRio.MgmtTool.Api.Services.EventLogging;

// Helper classes
internal class TenantCountInfo
{
    public int Count { get; set; }
    public bool ShowNotifications { get; set; }

    /// <summary>
    /// Omitting showNotifications leaves the flag false, so a count alone turns notifications off.
    /// </summary>
    public TenantCountInfo(int count, bool showNotifications = false)
    {
        Count = count;
        ShowNotifications = showNotifications;
    }
}
