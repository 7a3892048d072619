namespace LorviRio.MgmtTool.Api.Extensions;

public static class CacheControlExtensions
{
    // files of the web app without a content hash in their name
    private static readonly string[] ReloadExtensions = [".html", ".json", ".webmanifest"];

    /// <summary>
    /// True if the browser must load the static file again on each request (must not be cached)
    /// </summary>
    public static bool IsReloadRequired(string path)
    {
        if (string.IsNullOrEmpty(path))
            return true;

        var extension = Path.GetExtension(path);
        return string.IsNullOrEmpty(extension) || ReloadExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
