// Stand-in for a RallaRen device: a VZ connected to a CB (the CB passes the websocket at /vz on to it, no login asked), the VZ's IP address
// (VZ1 113, VZ2 0x4301: 4 bytes), the CB's state of its VZ (0xCB68 [CBVZState, CBVZMode, RC features (8), address (4), power, auto focus,
// freeze]: state and mode Standby while the VZ reboots), and calling home (PUT api/registration/hello with the discovery reply, from the
// device's own address). See DeviceStandIn.cs.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceStandInOptions
{
	/// <summary>
	/// The options of a VZ connected to this CB (command line: --ConnectedVZ:Serial 1000007 ...), or null
	/// </summary>
	public DeviceStandInOptions ConnectedVZ { get; set; }
}

public partial class DeviceStandIn
{
	/// <summary>
	/// A VZ connected to this CB: a stand-in that is not started itself, reached through the CB at ws://Address/vz
	/// </summary>
	public DeviceStandIn ConnectedVZ { get; set; }

	[Feature]
	private void RegisterHome()
	{
		Value(Cmd.VZ_IPAddress, () => IPAddress.Parse(Options.Address).GetAddressBytes());
		Value(Cmd.VZ2_LAN0_IP, () => IPAddress.Parse(Options.Address).GetAddressBytes());
		Value(Cmd.CB_VisualizerState, () => ConnectedVZ is not { } vz ? new byte[17] : [
			(byte)(vz.Rebooting ? CBVZState.Standby : CBVZState.ConnectedWithFullSupport), (byte)(vz.Rebooting ? CBVZMode.Standby : CBVZMode.ConnectedWithFullSupport),
			.. new byte[8], .. IPAddress.Parse(vz.Options.Address).GetAddressBytes(), (byte)(vz.State.Power ? 1 : 0), 0, 0]);
	}

	/// <summary>
	/// Serves a connection to the connected VZ: the CB lets it through without a login of its own
	/// </summary>
	private Task ServeConnectedVZAsync(WebSocket socket, string remote, CancellationToken ct) =>
		ConnectedVZ.ServeAsync(socket, remote, ct, session =>
		{
			session.LoggedIn = true;
			return Task.CompletedTask;
		});

	/// <summary>
	/// Calls home: PUT {serverUrl}/api/registration/hello?(discovery reply), sent from the device's address
	/// </summary>
	public async Task<HttpResponseMessage> CallHomeAsync(string serverUrl)
	{
		using var client = new HttpClient(new SocketsHttpHandler
		{
			ConnectCallback = async (context, ct) =>
			{
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.Bind(new IPEndPoint(IPAddress.Parse(Options.Address), 0));
				await socket.ConnectAsync(context.DnsEndPoint, ct);
				return new NetworkStream(socket, true);
			}
		});
		AddLog($"calling home at {serverUrl}");
		return await client.PutAsync(serverUrl.TrimEnd('/') + "/api/registration/hello" + DiscoveryReply(), null);
	}
}
