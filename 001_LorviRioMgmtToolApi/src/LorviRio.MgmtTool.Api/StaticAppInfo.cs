namespace LorviRio.MgmtTool.Api;

/// <summary>
/// Information about the running application, set at start-up
/// </summary>
public static class StaticAppInfo
{
    /// <summary>
    /// Hosted in-process inside IIS (web.config hostingModel "inprocess")
    /// </summary>
    public static bool UseIISIntegration { get; set; }

    /// <summary>
    /// Point in time the application finished starting, null while starting
    /// </summary>
    public static DateTime? BootstrapFinishedUtc { get; set; }
}
