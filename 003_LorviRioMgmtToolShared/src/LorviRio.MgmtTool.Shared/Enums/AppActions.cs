/*
 * Lists setting actions. SystemEmailTest is an alias of TestEmailSettings, with value 0.
 */
namespace LorviRio.MgmtTool.Shared.Enums;

public enum AppSettingAction
{
	TestEmailSettings,
	SystemEmailTest = TestEmailSettings
}
