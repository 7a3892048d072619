namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2FWUpdateState : byte
{
    Idle,
    Uploading,
    Updating,
    Finished,
    Failed,
    Reboot
}
