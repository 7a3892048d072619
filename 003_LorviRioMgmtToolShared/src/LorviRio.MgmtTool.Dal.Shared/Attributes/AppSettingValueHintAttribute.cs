/*
 * Attaches one free-text hint to a setting property. UserProvisioningConfig uses it for help text
 * such as default ports.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingValueHintAttribute : Attribute
{
    public string Hint { get; set; }

    public AppSettingValueHintAttribute(string hint)
    {
        Hint = hint;
    }
}
