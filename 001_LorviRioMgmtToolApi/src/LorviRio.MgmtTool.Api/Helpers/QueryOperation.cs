/*
 * Operators a query condition can use: comparisons, string matching, list membership, null tests
 * and regular expressions.
 */
namespace LorviRio.MgmtTool.Api.Helpers;

public enum QueryOperation {
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    StartsWith,
    EndsWith,
    IsNullOrEmpty,
    ListContaines,
    ListExcludes,
    ChildCollectionPropertyContains,
    IsNull,
    RegEx
}
