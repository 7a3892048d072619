using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class SettingsManagementConfig
{
	/// <summary>
	/// Settings backups, one folder per device
	/// </summary>
	public string LocalDirectory { get; set; } = Path.Combine(EnvironmentHelper.DataPath, "Settings");

	/// <summary>
	/// Copies of downloaded/uploaded settings for debugging; empty: none
	/// </summary>
	public string LocalDownloadedDirectory { get; set; } = "";
	public string LocalUploadedDirectory { get; set; } = "";

	public bool DisableSettingsRestorationFallback { get; set; }
}
