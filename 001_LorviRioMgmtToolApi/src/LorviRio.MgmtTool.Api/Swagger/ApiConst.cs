/*
 * A const bool, so its value is compiled into each place that uses it.
 */
namespace LorviRio.MgmtTool.Api.Swagger;

public static class ApiConst
{
    public const bool IgnoreApi = true;
}
