using System.Text.Json.Serialization;


namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The ListFilterDto class represents a data transfer object used to provide filter
/// values for list view.
/// </summary>
public class ListFilterDto
{
    /// <summary>
    /// The filter search term used for the list view.
    /// </summary>
    public string SearchTerm { get; set; }
}
