/*
 * Attaches a mask string to a setting property. When the argument is omitted, the constructor
 * stores an empty string.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class AppSettingValueMaskAttribute : Attribute
{
    public string Mask { get; set; }
    
    public AppSettingValueMaskAttribute(string mask = "")
    {
        Mask = mask;
    }
}
