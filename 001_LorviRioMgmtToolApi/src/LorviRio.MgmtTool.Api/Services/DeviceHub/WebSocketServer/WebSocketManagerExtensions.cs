namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public static partial class WebSocketManagerExtensions
{
	/// <summary>
	/// Key of a device's communicator: a device connected to the management hub, or a VZ reached through a CB,
	/// has a communicator of its own besides the direct one
	/// </summary>
	public static string ToCommunicatorId(this string deviceId, bool isHubConnection, bool isConnectedVZ = false)
	{
		return deviceId + (isHubConnection ? "/hub" : "") + (isConnectedVZ ? "/vz" : "");
	}
}
