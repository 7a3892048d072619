/*
 * Marks a setting property with two flags, SkipIf and SkipParentGroup. Both must be passed to the
 * constructor, and only one such attribute may sit on a property.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property , AllowMultiple = false)]
public class AppSettingFileOnlyAttribute : Attribute
{
    public bool SkipIf { get; set; }
    public bool SkipParentGroup { get; set; }

    public AppSettingFileOnlyAttribute(bool skipIf, bool skipParentGroup)
    {
        SkipIf = skipIf;
        SkipParentGroup = skipParentGroup;
    }
}
