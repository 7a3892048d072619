using System.Text.Json.Serialization;


namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The EventLogExportFilterDto class represents a data transfer object used to provide filter
/// values for exporting event logs.
/// </summary>
public class EventLogExportFilterDto : EventLogListFilterDto
{
    /// <summary>
    /// When provided exclusively selects the given event logs otherwise all event logs that match the filter parameters are exported.
    /// </summary>
    public int[] Ids { get; set; }

    /// <summary>
    /// The column filter values.
    /// </summary>
    public ColumnFilterDto[] ColumnFilters { get; set; }
}
