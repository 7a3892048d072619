namespace LorviRio.MgmtTool.Shared.Configuration;

public class DatabaseConfig
{
	/// <summary>
	/// Filled with a random value at first start
	/// </summary>
	public string Secret { get; set; } = "";
}
