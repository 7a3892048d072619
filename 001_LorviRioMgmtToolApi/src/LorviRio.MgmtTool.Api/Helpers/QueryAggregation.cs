/*
 * Selects whether query conditions are joined with AndAlso or OrElse.
 */
namespace LorviRio.MgmtTool.Api.Helpers;

public enum QueryAggregation {
    AndAlso,
    OrElse
}
