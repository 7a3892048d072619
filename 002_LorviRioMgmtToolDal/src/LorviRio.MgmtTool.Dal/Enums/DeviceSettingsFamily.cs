/*
 * Device settings families numbered 0 to 3; Unknown equals None (0) and CB13_EU equals Cynap (1),
 * so each pair compares equal.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum DeviceSettingsFamily
{
    None,
    Cynap,
    PF4,
    PF1,

    Unknown = None,
    CB13_EU = Cynap
}
