/*
 * Column filter kinds, plus the units and presets for relative date ranges; members without
 * explicit values count up from zero.
 */
namespace LorviRio.MgmtTool.Api.Enums;

public enum ColumnFilterType {
    Text,
    DateRange,
    DateRangeRelative,
    Options,
    Template
}

public enum DynamicDateRangeUnit { 
    Hours,
    Days,
    Weeks,
}

public enum RelativeDateRange {
    All,
    Today,
    Yesterday,
    RecentWeek,
    Dynamic
}
