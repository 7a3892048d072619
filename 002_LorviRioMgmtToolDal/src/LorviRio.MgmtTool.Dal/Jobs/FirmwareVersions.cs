namespace LorviRio.MgmtTool.Dal.Jobs;

/// <summary>
/// Firmware versions of settings groups at the initial setup. "x" marks a firmware not released yet:
/// such groups stay hidden until a job sets the real version (see IncludeNetworkSettings).
/// </summary>
public static class FirmwareVersions
{
    public const string FW101_R0_1_6 = "x";
    public const string FW109_R0_1_2 = "x";
}
