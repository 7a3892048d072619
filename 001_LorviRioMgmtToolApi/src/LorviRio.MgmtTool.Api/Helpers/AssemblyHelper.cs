/*
 * Reads the version and build time of the running application's assembly, using this library's
 * assembly when there is no entry assembly.
 */
using System.Reflection;

namespace LorviRio.MgmtTool.Api.Helpers;

public static class AssemblyHelper
{
    private static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? typeof(AssemblyHelper).Assembly;

    public static string GetAssemblyVersion()
    {
        return AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? AppAssembly.GetName().Version?.ToString();
    }

    public static DateTime GetBuildDateTime()
    {
        var location = AppAssembly.Location;
        // DateTime.MinValue when the assembly has no file path; otherwise the file's last write
        // time.
        return string.IsNullOrEmpty(location) ? DateTime.MinValue : File.GetLastWriteTime(location);
    }
}
