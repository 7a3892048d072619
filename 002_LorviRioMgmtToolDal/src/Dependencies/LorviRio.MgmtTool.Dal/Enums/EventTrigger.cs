namespace LorviRio.MgmtTool.Dal.Enums;

public enum EventTrigger
{
    Manual,
    ScheduledTask,
    Automatic,
    StateTransition
}
