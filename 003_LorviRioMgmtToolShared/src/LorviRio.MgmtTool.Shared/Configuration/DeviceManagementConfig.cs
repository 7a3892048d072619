using LorviRio.MgmtTool.Dal.Shared.Attributes;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class DeviceManagementConfig
{
	public bool UseMock { get; set; }

	/// <summary>
	/// Timeout of a device command in milliseconds
	/// </summary>
	public int CommunicationTimeout { get; set; } = 5000;
	public int PollCycleSeconds { get; set; } = 30;

	/// <summary>
	/// Timeout of a discovery in milliseconds (at most a third of the poll cycle)
	/// </summary>
	public int DiscoveryTimeout { get; set; } = 5000;
	public bool DeviceDiscoveryEnabled { get; set; } = true;
	public DeviceDiscoveryOptions DeviceDiscoveryOptions { get; set; } = new();
	public int[] IgnoreSocketErrorCodeListInDC { get; set; } = [10054];

	/// <summary>
	/// Seconds without sign of life until a device counts as disconnected
	/// </summary>
	public int StatusConnectedThreshold { get; set; } = 90;

	/// <summary>
	/// Days until offline devices are deleted; null or negative: never
	/// </summary>
	public int? AutoDeleteThreshold { get; set; }
	public bool UnassignedDevicesVisible { get; set; }

	public int ParallelFwUpdateAmount { get; set; } = 5;
	public bool UseNewFwUpdate { get; set; } = true;
	public int DownloadWebUiTimeout { get; set; } = 60;
	public int GetLogfileTimeoutSec { get; set; } = 120;

	public bool WakeOnLanActive { get; set; } = true;
	public int WakeOnLanPort { get; set; } = 9;
	/// <summary>
	/// Address the Wake-on-LAN magic packet is sent to; the broadcast address sends it on every interface
	/// </summary>
	public string WakeOnLanAddress { get; set; } = "255.255.255.255";
	public int WakeOnLanWaitSeconds { get; set; } = 120;

	[AppSetting("Use management hub")]
	public bool UseManagementHub { get; set; }
	public ManagementHubConfig ManagementHub { get; set; } = new();
}
