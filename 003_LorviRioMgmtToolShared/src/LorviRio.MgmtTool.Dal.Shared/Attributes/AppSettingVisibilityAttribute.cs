/*
 * Makes a setting's visibility depend on another setting, given by section name, property name and
 * the value it must hold. UserProvisioningConfig uses it this way with ProvisioningType, and only
 * one such condition fits on a property.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingVisibilityAttribute : Attribute
{
	public string? SectionName { get; set; }
    public string? PropertyName { get; set; }
    public object? PropertyValue { get; set; }

    public AppSettingVisibilityAttribute(string? sectionName, string? propertyName, object? propertyValue)
	{
		SectionName = sectionName;
		PropertyName = propertyName;
		PropertyValue = propertyValue;
    }
}
