using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Api.Dto.Request;


/// <summary>
/// The `PageableRequestDto` class represents a data transfer object used for requesting paginated data.
/// </summary>
/// <typeparam name="T">The type of the continuation value.</typeparam>
/// <typeparam name="F">The type of the filter parameter.</typeparam>
public class PageableRequestDto<T, F>
{
    /// <summary>
    /// The latest continuation value, used to continue the previous data request.
    /// </summary>
    public T LatestValue { get; set; }

    /// <summary>
    /// The page size of the requested data.
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// The filter used for the request.
    /// </summary>
    public F Filter { get; set; }

    /// <summary>
    /// The column filter values.
    /// </summary>
    public ColumnFilterDto[] ColumnFilters { get; set; }
}
