namespace LorviRio.MgmtTool.Shared.Configuration;

public class MaintenanceConfig
{
	/// <summary>
	/// Seconds between checks for a new version
	/// </summary>
	public int UpdateCheckFrequency { get; set; } = 86400;
	public string UpdateInfoURL { get; set; } = "https://updates.example/UpdateInfo.xml";
}
