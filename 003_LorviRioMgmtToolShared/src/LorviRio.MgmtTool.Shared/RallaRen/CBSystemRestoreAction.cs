/*
 * Restore actions with two values, 0 and 1; every later name is an alias of one of them.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBSystemRestoreAction
{
    RestoreSettings = 0,
    RestoreSettingsWithRollback,

    StartRestore = RestoreSettings,
    SettingsRestore = RestoreSettings,
    RestoreWithoutRollback = RestoreSettings,
    RestoreWithRollback = RestoreSettingsWithRollback
}
