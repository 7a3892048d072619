/*
 * Field attribute that holds a set of device type strings for one field.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Attributes;

/// <summary>
/// AllowMultiple is left false, so a field may carry at most one of these.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class IncludeWhenDeviceTypeAttribute : Attribute
{
    public string[] DeviceTypes { get; set; }

    public IncludeWhenDeviceTypeAttribute(string[] devTypes)
    {
        DeviceTypes = devTypes;
    }
}
