/*
 * Tags a property with an integer group number. AttributeUsage leaves AllowMultiple at its default
 * of false, so a property takes one group.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class PropertyGroupAttribute: Attribute
{
	public int Group { get; set; }

	public PropertyGroupAttribute(int group)
	{
		Group = group;
	}
}
