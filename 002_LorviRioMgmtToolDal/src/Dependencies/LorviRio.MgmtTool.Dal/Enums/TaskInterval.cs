namespace LorviRio.MgmtTool.Dal.Enums;

public enum TaskInterval
{
    Day,
    Week,
    Month,
    Year,
    Once,
    Onboarding
}
