/*
 * Setting sources numbered 0 to 2; the lowercase names are aliases for Backend, Frontend and
 * CustomUI.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum SettingSource
{
    Backend,
    Frontend,
    CustomUI,

    unknown = Backend,
    general = Frontend,
    sipacket = CustomUI
}
