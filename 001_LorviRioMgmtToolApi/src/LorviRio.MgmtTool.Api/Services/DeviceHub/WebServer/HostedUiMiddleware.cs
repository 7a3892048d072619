/*
 * Serves static files from a per-device web UI folder under the web UI path prefix and passes
 * every other request on unchanged. The first segment after the prefix is a token that
 * IWebUiService validates and resolves to a folder, and the rest names the file. A token that
 * fails or resolves to no folder gives 401, and a file outside that folder or not present gives
 * 404.
 */
using Microsoft.AspNetCore.StaticFiles;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebServer;

/// <summary>
/// Serves the web UI of a device, downloaded by <see cref="IWebUiService"/>, at /hosted-web-ui/{token}/{file}.
/// The token (from <see cref="IWebUiService.GenerateToken"/>) selects the web UI folder.
/// </summary>
public class HostedUiMiddleware
{
    private const string DEFAULT_FILE = "index.html";
    private static readonly FileExtensionContentTypeProvider ContentTypeProvider = new();

    private readonly RequestDelegate _next;
    private readonly ILogger<HostedUiMiddleware> _logger;

    public HostedUiMiddleware(RequestDelegate next, ILogger<HostedUiMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, IWebUiService webUiService)
    {
        if (!context.Request.Path.StartsWithSegments("/" + ManagementHubConst.WEB_UI_FOLDER, StringComparison.OrdinalIgnoreCase, out var remaining)
            || !remaining.HasValue)
        {
            await _next(context);
            return;
        }

        var parts = remaining.Value.TrimStart('/').Split('/', 2);
        var file = parts.Length > 1 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : DEFAULT_FILE;

        string folder;
        try
        {
            var webUiToken = webUiService.ParseWebUiToken(webUiService.ValidateToken(parts[0]));
            folder = webUiToken == null ? null : webUiService.GetWebFolder(webUiToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Hosted web UI: invalid token ({message})", ex.Message);
            folder = null;
        }

        if (string.IsNullOrEmpty(folder))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var path = Path.GetFullPath(Path.Combine(root, file));
        // GetFullPath resolves any .. segments, so a file such as ../other.txt lands outside root,
        // fails the prefix check and gets 404.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Unknown extensions are sent as a generic binary stream.
        context.Response.ContentType = ContentTypeProvider.TryGetContentType(path, out var contentType) ? contentType : "application/octet-stream";
        await context.Response.SendFileAsync(path);
    }
}
