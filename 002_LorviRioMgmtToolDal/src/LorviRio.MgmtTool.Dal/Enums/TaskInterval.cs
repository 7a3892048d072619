/*
 * Intervals numbered 0 to 6; the later names are aliases, and LocalAdmin (6) has none.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum TaskInterval
{
    Day,
    Week,
    Month,
    Year,
    Once,
    Onboarding,
    LocalAdmin,

    Daily = Day,
    Weekly = Week,
    Monthly = Month,
    Annually = Year,
    NoRepeat = Once,
    OnOnboarding = Onboarding
}
