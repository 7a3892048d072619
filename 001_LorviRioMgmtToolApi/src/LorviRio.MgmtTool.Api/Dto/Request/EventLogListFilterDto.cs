using System.Text.Json.Serialization;

using LorviRio.MgmtTool.Dal.Enums;


namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The EventLogListFilterDto class represents a data transfer object used to provide filter
/// values for list view.
/// </summary>
public class EventLogListFilterDto : ListFilterDto
{
    /// <summary>
    /// Indicates whether only unread event logs are requested.
    /// </summary>
    public bool? UnreadOnly { get; set; }

    /// <summary>
    /// The event results to filter on.
    /// </summary>
    public EventResult[] EventResults { get; set; }

    /// <summary>
    /// The event triggers to filter on.
    /// </summary>
    public EventTrigger[] EventTriggers { get; set; }

    /// <summary>
    /// The user actions.
    /// </summary>
    public UserAction[] UserActions { get; set; }
}
