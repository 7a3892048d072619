/*
 * Six task actions numbered 0 to 5; SettingsBackup equals Backup (3), and ApplySettingsTemplate
 * equals UploadSettingsTemplate (5).
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum TaskAction
{
    Reboot,
    PowerDown,
    PowerUp,
    Backup,
    FirmwareUpdate,
    UploadSettingsTemplate,

    SettingsBackup = Backup,
    ApplySettingsTemplate = UploadSettingsTemplate
}
