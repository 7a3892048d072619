/*
 * Three outcomes numbered 0 to 2; every later member is an alias of Succeeded, PartiallySucceeded
 * or Failed.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum EventResult
{
    Succeeded,
    PartiallySucceeded,
    Failed,
    /// <summary>
    /// Aliases share the value, so ToString may print either name.
    /// </summary>
    Success = Succeeded,
    Successful = Succeeded,
    Ok = Succeeded,
    OK = Succeeded,
    PartialSuccess = PartiallySucceeded,
    Error = Failed,
    Failure = Failed
}
