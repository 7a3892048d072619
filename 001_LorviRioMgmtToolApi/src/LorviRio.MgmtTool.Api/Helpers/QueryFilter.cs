namespace LorviRio.MgmtTool.Api.Helpers;

/// <summary>
/// One condition for <see cref="QueryExpressionBuilder"/>: PropertyName Operation Value, joined to the previous one by Aggregation
/// </summary>
public class QueryFilter
{
    public QueryFilter(string propertyName, QueryOperation operation, object value, QueryAggregation aggregation = QueryAggregation.AndAlso)
    {
        PropertyName = propertyName;
        Operation = operation;
        Value = value;
        Aggregation = aggregation;
    }

    public string PropertyName { get; set; }
    public QueryOperation Operation { get; set; }
    public object Value { get; set; }
    public QueryAggregation Aggregation { get; set; }
}
