/*
 * Attaches a titled action to a settings property. Each attribute pairs an optional title with an
 * AppSettingAction value, and AllowMultiple lets one property carry several actions.
 */
using System;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class AppSettingGroupActionAttribute : Attribute
{
    public string? Title { get; set; }
    public AppSettingAction Action { get; set; }

    public AppSettingGroupActionAttribute(string? title, AppSettingAction action)
    {
        Title = title;
        Action = action;
    }
}
