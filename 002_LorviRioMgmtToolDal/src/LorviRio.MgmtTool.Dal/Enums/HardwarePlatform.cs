/*
 * Three platforms numbered 0 to 2; PF1 is 0 here but 3 in DeviceSettingsFamily, so casting numbers
 * between them mismatches names.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum HardwarePlatform
{
    PF1,
    PF4,
    PF5
}
