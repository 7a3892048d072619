using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class FirmwareManagementConfig
{
	public string ConfigXmlURL { get; set; } = "https://updates.example/fw/FirmwareVersions3.xml";

	/// <summary>
	/// Address the one-time job UpdateConfigXmlUrl sets as ConfigXmlURL
	/// </summary>
	public string UpdatedConfigXmlURL { get; set; } = "https://updates.example/fw/FirmwareVersions3.xml";

	/// <summary>
	/// Last downloaded copy of ConfigXmlURL
	/// </summary>
	public string ConfigXmlLocal { get; set; } = Path.Combine(EnvironmentHelper.DataPath, "FirmwareVersions3.xml");

	/// <summary>
	/// Last fetched firmware infos of the FPMgmt API
	/// </summary>
	public string UpdateInfoLocal { get; set; } = Path.Combine(EnvironmentHelper.DataPath, "FirmwareUpdateInfo.json");

	public string LocalDirectory { get; set; } = Path.Combine(EnvironmentHelper.DataPath, "FW");
	public bool AutoDownload { get; set; }
	public int SyncFWFilesFrequencyInMin { get; set; } = 60;

	public int DownloadingFWTimeoutInSec { get; set; } = 1200;
	public int DownloadingFWProgressTimeoutInSec { get; set; } = 60;
	public int WaitForUpdatingTimeoutInSec { get; set; } = 120;
	public int ProgrammingFWTimeoutInSec { get; set; } = 240;
	public int WaitForRestartTimeoutInSec { get; set; } = 180;
	public int WaitForRestartedTimeoutInSec { get; set; } = 600;
}
