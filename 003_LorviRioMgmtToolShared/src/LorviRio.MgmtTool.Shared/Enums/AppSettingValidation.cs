/*
 * Lists validation kinds for a setting value. None is 0 and is the default.
 */
namespace LorviRio.MgmtTool.Shared.Enums;

public enum AppSettingValidation
{
    None,
    Email
}
