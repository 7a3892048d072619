/*
 * Only Export exists, with value 0, so a default value of this type is Export.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum SettingsTemplateTaskAction
{
    Export
}
