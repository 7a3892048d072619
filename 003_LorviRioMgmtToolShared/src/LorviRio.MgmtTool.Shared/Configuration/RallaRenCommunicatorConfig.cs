namespace LorviRio.MgmtTool.Shared.Configuration;

public class RallaRenCommunicatorConfig
{
	public int DefaultTimeout { get; set; } = 5000;

	public int CleanupCycleSeconds { get; set; } = 60;
	/// <summary>
	/// With the defaults, the allowed inactivity of 300 s equals five cleanup cycles of 60 s.
	/// </summary>
	public int AllowedInactivitySeconds { get; set; } = 300;
	public int DownloadChunkSize { get; set; } = 16384;

	/// <summary>
	/// Websocket of CB/VZ2 devices: ws://address:port/path, or wss with the secure values when the device has SSL
	/// </summary>
	public string CBWebSocketPath { get; set; } = "/xxx";
	public string CBWebSocketScheme { get; set; } = "ws";
	/// <summary>
	/// Each port pairs with its scheme: 80 goes with ws, and 443 below goes with wss.
	/// </summary>
	public int CBWebSocketPort { get; set; } = 80;
	public string CBWebSocketSecureScheme { get; set; } = "wss";
	public int CBWebSocketSecurePort { get; set; } = 443;

	/// <summary>
	/// TCP port of VZ1 devices
	/// </summary>
	public int VZPort { get; set; } = 50915;
}
