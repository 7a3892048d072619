/*
 * Marks a property as a settings group with an optional display alias and visibility flags. Both
 * arguments are optional, and visibility defaults to Always, which is the zero flag value.
 */
using System;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingGroupAttribute : Attribute
{
    public string? Alias { get; set; }

    public AppSettingVisibility Visibility { get; set; }

    public AppSettingGroupAttribute(string? alias = null, AppSettingVisibility visibility = AppSettingVisibility.Always)
    {
        Alias = alias;
        Visibility = visibility;
    }
}
