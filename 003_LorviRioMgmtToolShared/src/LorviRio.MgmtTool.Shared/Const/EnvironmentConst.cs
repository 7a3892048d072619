/*
 * Holds host environment names that match the standard Development and Production values.
 */
namespace LorviRio.MgmtTool.Shared.Const;

public static class EnvironmentConst
{
	public const string DEVELOPMENT = "Development";
	public const string PRODUCTION = "Production";
}
