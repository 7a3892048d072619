namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBSystemRestoreStatus
{
    None,
    Pending,
    Success,
    Failed
}
