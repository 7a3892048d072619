namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBSystemRestoreAction
{
    RestoreSettings = 0,
    RestoreSettingsWithRollback
}
