/*
 * Builds each operation id from the controller and action route values; for example, Devices and
 * GetAll give DevicesGetAll. A missing value adds nothing to the id.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace LorviRio.MgmtTool.Api.Swagger;

/// <summary>
/// Names each operation {Controller}{Action} (used by generated clients)
/// </summary>
public class OperationIdFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var routeValues = context.ApiDescription.ActionDescriptor.RouteValues;
        routeValues.TryGetValue("controller", out var controller);
        routeValues.TryGetValue("action", out var action);
        operation.OperationId = $"{controller}{action}";
    }
}
