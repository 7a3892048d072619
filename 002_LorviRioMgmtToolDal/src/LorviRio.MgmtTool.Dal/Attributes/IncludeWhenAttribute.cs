/*
 * Field attribute that records one condition: a device setting type, a value, whether to compare
 * for equality, and an OR flag.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Attributes;

/// <summary>
/// AllowMultiple lets one field carry several conditions, each with its own OrConjunction flag.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class IncludeWhenAttribute : Attribute, IWhenAttribute
{
    public DeviceSettingType ReferenceType { get; set; }
    public string ReferenceValue { get; set; }
    public bool IsEqual { get; set; }
    public bool OrConjunction { get; set; }

    /// <summary>
    /// In the two-argument form, isEqual is true and orConjunction is false.
    /// </summary>
    public IncludeWhenAttribute(DeviceSettingType refType, string refValue, bool isEqual = true, bool orConjunction = false)
    {
        ReferenceType = refType;
        ReferenceValue = refValue;
        IsEqual = isEqual;
        OrConjunction = orConjunction;
    }
}
