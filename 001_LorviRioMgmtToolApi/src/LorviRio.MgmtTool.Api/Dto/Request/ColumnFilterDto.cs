using System;
using System.Text.Json.Serialization;

using LorviRio.MgmtTool.Api.Enums;


namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The ColumnFilterDto class represents a data transfer object used for filtering columns in a list view.
/// </summary>
public class ColumnFilterDto
{
    public string Key { get; set; }

    public ColumnFilterType Type { get; set; }

    public bool Active { get; set; }

    public string FilterValue { get; set; }
}


/// <summary>
/// Represents a class that defines a Data Transfer Object (DTO) for text column filter values.
/// </summary>
public class TextColumnFilterValueDto
{
    public string SearchTerm { get; set; }
}


/// <summary>
/// Represents a class for deserializing option column filter values from a JSON object.
/// </summary>
public class OptionColumnFilterValueDto
{
    /// <summary>
    /// Ids stays null, not empty, when the property is absent.
    /// </summary>
    public int[] Ids { get; set; }
}


/// <summary>
/// Represents a class for deserializing date range column filter values from a JSON object.
/// </summary>
public class DateRangeColumnFilterValueDto
{
    /// <summary>
    /// These are non-nullable, so a missing bound becomes DateTime.MinValue rather than null and
    /// cannot be told apart from that value.
    /// </summary>
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}


/// <summary>
/// Represents a class to hold the filter values for a relative date range column filter.
/// </summary>
public class DateRangeRelativeColumnFilterValueDto
{
    public RelativeDateRange Range { get; set; }
    /// <summary>
    /// Both are nullable and left null when absent, unlike Range, which falls back to its enum
    /// default.
    /// </summary>
    public int? DynamicRange { get; set; }
    public DynamicDateRangeUnit? DynamicRangeUnit { get; set; }
}


/// <summary>
/// Represents the filter values for a trigger option column filter.
/// </summary>
public class TriggerOptionColumnFilterValueDto
{
    /// <summary>
    /// These flags are plain bools and default to false when omitted.
    /// </summary>
    public bool Automatic { get; set; }
    public bool ScheduledTask { get; set; }
    public bool StateTransition { get; set; }

    public bool AllUsers { get; set; }
    public string[] UserNames { get; set; }
}
