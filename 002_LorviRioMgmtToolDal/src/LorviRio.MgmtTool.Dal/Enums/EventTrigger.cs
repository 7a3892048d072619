/*
 * Four triggers numbered 0 to 3; User, Frontend, Scheduler, System and CallingHome are aliases,
 * and StateTransition has none.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum EventTrigger
{
    Manual,
    ScheduledTask,
    Automatic,
    StateTransition,
    User = Manual,
    Frontend = Manual,
    Scheduler = ScheduledTask,
    System = Automatic,
    CallingHome = Automatic
}
