using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace LorviRio.MgmtTool.Api.Swagger;

/// <summary>
/// Lists the API paths in lower case (route parameters keep their names)
/// </summary>
public class ToLowerDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        var paths = new OpenApiPaths();
        foreach (var (path, item) in swaggerDoc.Paths)
        {
            var lowerPath = string.Join("/", path.Split('/').Select(s => s.StartsWith('{') ? s : s.ToLowerInvariant()));
            paths[lowerPath] = item;
        }
        swaggerDoc.Paths = paths;
    }
}
