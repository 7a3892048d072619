/*
 * Field attribute that keeps one array of device type strings for a field.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Attributes;

[AttributeUsage(AttributeTargets.Field)]
public class RemoveWhenDeviceTypeAttribute : Attribute
{
    public string[] DeviceTypes { get; set; }

    /// <summary>
    /// The array reference is stored as given, not copied.
    /// </summary>
    public RemoveWhenDeviceTypeAttribute(string[] devTypes)
    {
        DeviceTypes = devTypes;
    }
}
