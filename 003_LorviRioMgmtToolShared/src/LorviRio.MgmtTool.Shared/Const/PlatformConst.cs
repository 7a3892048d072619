/*
 * Holds lower-case platform name constants for Windows, macOS and Linux.
 */
namespace LorviRio.MgmtTool.Shared.Const;

public static class PlatformConst
{
    public const string WINDOWS = "windows";
    public const string MACOS = "macos";
    public const string LINUX = "linux";
}
