/*
 * Attaches a unit label to a setting property. UserProvisioningConfig marks its two sync schedules
 * with the unit "cron".
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingValueUnitAttribute : Attribute
{
    public string Unit { get; set; }

    public AppSettingValueUnitAttribute(string unit)
    {
        Unit = unit;
    }
}
