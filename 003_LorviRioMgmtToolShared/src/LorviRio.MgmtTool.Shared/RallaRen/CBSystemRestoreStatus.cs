/*
 * Restore status values 0 to 3; Undefined, OK and ERROR alias None, Success and Failed.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBSystemRestoreStatus
{
    None,
    Pending,
    Success,
    Failed,

    Undefined = None,
    OK = Success,
    ERROR = Failed
}
