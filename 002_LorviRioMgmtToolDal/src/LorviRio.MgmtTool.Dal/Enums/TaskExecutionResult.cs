/*
 * Task outcomes with explicit codes: Failed is -1 and NotYetExecuted is 0, so a default value
 * reads as not yet executed.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum TaskExecutionResult
{
    /// <summary>
    /// The values are fixed numbers rather than declaration order, so reordering the members leaves
    /// stored codes unchanged.
    /// </summary>
    Failed = -1,
    NotYetExecuted = 0,
    Triggered = 1,
    LoginFailed = 2,
    Offline = 3,
    DeviceBusy = 4,
    FWVersionNeedToBeAtLeast132 = 5,
    DeviceStandby = 6,
    TriggeredAlthoughPresenting = 7,
    /// <summary>
    /// Codes 8 to 98 are unassigned, and the success codes are 99 and 100.
    /// </summary>
    Success = 99,
    SuccessAlthoughPresenting = 100,

    /// <summary>
    /// Every member from here on is an alias for a code above, for example Exception is -1 and
    /// Access is 2.
    /// </summary>
    None = NotYetExecuted,
    SuccessTriggered = Triggered,
    ForceExecutionTriggered = TriggeredAlthoughPresenting,
    ForceExecution = SuccessAlthoughPresenting,
    Exception = Failed,
    CommunicationIssue = Offline,
    UnexpectedState = DeviceBusy,
    PublishingMode = DeviceStandby,
    Access = LoginFailed
}
