/*
 * Holds integer bounds for a setting. Omitting both arguments gives 0 to int.MaxValue, and the
 * bounds are stored exactly as given, without reordering.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingValueRangeAttribute : Attribute
{
	public int MinValue { get; set; }
    public int MaxValue { get; set; }

    public AppSettingValueRangeAttribute(int minValue = 0, int maxValue = int.MaxValue)
    {
	    MinValue = minValue;
        MaxValue = maxValue;
    }
}
