using Microsoft.Extensions.Configuration;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Shared.Helpers;

public static class EnvironmentHelper
{
	private static string _projectPath;

	/// <summary>
	/// Folder of the executable (next to the dll)
	/// </summary>
	public static string AssemblyPath { get; } = AppContext.BaseDirectory;

	/// <summary>
	/// Folder of settings, database and files: AssemblyPath/Data, or the command line argument --DataPath
	/// </summary>
	public static string DataPath { get; set; } = Path.Combine(AssemblyPath, "Data");

	/// <summary>
	/// Source folder of the project (nearest parent folder with a csproj), used for copies in development
	/// </summary>
	public static string ProjectPath => _projectPath ??= FindProjectPath();

	public static string Environment { get; private set; } = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
		?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? EnvironmentConst.PRODUCTION;

	public static string Platform { get; } = OperatingSystem.IsWindows() ? PlatformConst.WINDOWS
		: OperatingSystem.IsMacOS() ? PlatformConst.MACOS : PlatformConst.LINUX;

	public static bool IISHosted { get; } = OperatingSystem.IsWindows() && !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("APP_POOL_ID"));

	public static bool ServiceHosted { get; } = OperatingSystem.IsWindows() && !IISHosted && !System.Environment.UserInteractive;

	public static bool IsProduction => Environment == EnvironmentConst.PRODUCTION;

	public static void Initialize(string[] args)
	{
		var commandLine = new ConfigurationBuilder().AddCommandLine(args ?? []).Build();

		if (!string.IsNullOrEmpty(commandLine["DataPath"]))
			DataPath = Path.GetFullPath(commandLine["DataPath"]);

		if (!string.IsNullOrEmpty(commandLine["environment"]))
			Environment = commandLine["environment"];
	}

	/// <summary>
	/// Replaces {DataPath} with the data folder
	/// </summary>
	public static string ReplacePlaceholders(string value)
	{
		return value?.Replace("{DataPath}", DataPath);
	}

	private static string FindProjectPath()
	{
		var dir = new DirectoryInfo(AssemblyPath);
		while (dir != null && !dir.EnumerateFiles("*.csproj").Any())
			dir = dir.Parent;

		return dir?.FullName ?? AssemblyPath;
	}
}
