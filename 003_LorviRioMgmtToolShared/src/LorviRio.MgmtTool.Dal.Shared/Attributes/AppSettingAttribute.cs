/*
 * Marks a configuration property as a setting and records its display alias, whether it is a
 * password, which visibility flags apply, how its value is validated, and whether changing it
 * needs a restart or a license. Every constructor argument is optional, so a property can state
 * only what differs from the defaults.
 */
using System;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingAttribute : Attribute
{
    public string? Alias { get; set; }
    public bool Password { get; set; }
    public AppSettingVisibility Visibility { get; set; }
    public AppSettingValidation Validation { get; set; }
	public bool ChangeRequiresRestart { get; set; }
	public bool LicenseRequired { get; set; }

	public AppSettingAttribute(string? alias = null, bool password = false, AppSettingVisibility visibility = AppSettingVisibility.Always,
		AppSettingValidation validation = AppSettingValidation.None, bool changeRequiresRestart = false, bool licenseRequired = false)
    {
        Alias = alias;
        Password = password;
        Visibility = visibility;
        Validation = validation;
		ChangeRequiresRestart = changeRequiresRestart;
		LicenseRequired = licenseRequired;
	}
}
