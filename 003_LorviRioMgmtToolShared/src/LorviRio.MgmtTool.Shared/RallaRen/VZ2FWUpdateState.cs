/*
 * Firmware update states 0 to 5; five alias names add no new values.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2FWUpdateState : byte
{
    Idle,
    Uploading,
    Updating,
    Finished,
    Failed,
    Reboot,
    Undefined = Idle,
    FW_UPDATE_IDLE = Idle,
    PackageInstalled = Finished,
    AbortIntegrityCheck = Failed,
    Error = Failed
}
