// Stand-in for a RallaRen device (CB/Cynap, VZ2 on PF4/PF5, VZ1), which can't be had here. One device per instance (and per
// process when run as a program, see DeviceStandIn.Main.cs), on its own loopback address 127.0.0.x:
// - UDP discovery: answers "2_req_vz_list" sent to <Address>:<DiscoveryPort> or broadcast to <BroadcastAddress>, from its address;
// - the command protocol: CB and VZ2 as websocket server (ws on Port, wss with a self-signed certificate on SecurePort, at Path:
//   the program's RallaRenCommunicator:CBWebSocket* settings), VZ1 over TCP on VZPort (RallaRenCommunicator:VZPort);
// - it asks for the password (commands before a login are answered AuthRequired) and answers from the state it keeps (State);
// - reboot (on CB_SystemReboot, and a CB after a new box name): it closes its listeners for RebootSeconds, then answers again
//   with its state kept (a VZ behind a CB: its connections close and the CB does not reach it meanwhile);
// - power off (a CB in a power-down mode other than power saving): it goes off the network as at a reboot until a Wake-on-LAN
//   magic packet with one of its MACs reaches it on WakeOnLanPort (DeviceStandIn.System.cs).
// This file is the core: options, state, listeners, framing, login check, the table of command handlers, replies, reboot.
// A feature goes into a file of its own, DeviceStandIn.<Feature>.cs: a method there marked [Feature] registers the feature's
// handlers with On(command, handler) or Value(command, get, set); the constructor calls every [Feature] method. State the
// feature needs goes into a partial DeviceState in that file. E.g.:
//   public partial class DeviceState { public byte FWUpdateState { get; set; } }
//   public partial class DeviceStandIn
//   {
//       [Feature]
//       private void RegisterFirmware()
//       {
//           Value(Cmd.CB_FWUpdateStatus, () => [State.FWUpdateState]);
//           On(Cmd.CB_FWUpdateData, (session, cmd) => { /* keep cmd.Param */ return Ack(cmd); });
//       }
//   }
// A handler returns Reply(cmd, bytes) to a GET, Ack(cmd) to a SET, Error(cmd, RallaRenErrors.x), or null for no reply;
// pushes go out with Session.SendAsync (open sessions: _sessions); AddLog writes the device log (State.Log).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorviRio.StandIns;

public enum DeviceFamily { CB, VZ2, VZ1 }

/// <summary>
/// Options of a device (command line: --Name value)
/// </summary>
public partial class DeviceStandInOptions
{
	public string Address { get; set; } = "127.0.0.2";
	public DeviceFamily Type { get; set; } = DeviceFamily.CB;
	public string Serial { get; set; } = "1234567";
	public string Model { get; set; } = "CB1";
	public string Name { get; set; }
	public string Password { get; set; } = "Password";
	public string Firmware { get; set; } = "1.60a";
	public string Build { get; set; } = "1";
	public string Mac { get; set; }
	public int Port { get; set; } = 80;
	public int SecurePort { get; set; } = 443;
	public string Path { get; set; } = "/xxx";
	public int VZPort { get; set; } = 50915;
	public int DiscoveryPort { get; set; } = 50913;
	public string BroadcastAddress { get; set; } = "127.255.255.255";
	public int RebootSeconds { get; set; } = 5;
}

/// <summary>
/// What the device keeps; a feature adds its own fields in a partial of its own
/// </summary>
public partial class DeviceState
{
	public string Serial { get; set; }
	public string Model { get; set; }
	public string FirmwareVersion { get; set; }
	public string BuildNumber { get; set; }
	public string Name { get; set; }
	public string Password { get; set; }
	public bool Power { get; set; } = true;
	public byte Screensaver { get; set; }
	public byte PowerDownMode { get; set; }
	public byte Region { get; set; } = 2;
	public byte Country { get; set; } = 0x0B;
	public string Mac { get; set; }
	public string Mac2 { get; set; }
	public string MacWlan { get; set; }
	public byte[] Settings { get; set; } = [];
	public uint FeaturePacks { get; set; }
	public byte RemoteAdminPin { get; set; }
	public int EthernetMode { get; set; } = 3;
	public byte StandbyMode { get; set; }
	public List<string> Log { get; } = [];
}

/// <summary>
/// One connection of the program to the device
/// </summary>
public class Session
{
	private readonly SemaphoreSlim _sendLock = new(1, 1);
	private readonly Func<byte[], Task> _send;

	public Session(string remote, Func<byte[], Task> send, Action close)
	{
		Remote = remote;
		_send = send;
		Close = close;
	}

	public string Remote { get; }
	public bool LoggedIn { get; set; }
	public byte[] SessionId { get; } = RandomNumberGenerator.GetBytes(4);
	public Action Close { get; }

	/// <summary>
	/// Runs shortly after the reply to the current command is sent
	/// </summary>
	public Func<Task> AfterReply { get; set; }

	public async Task SendAsync(RallaRenCommand command)
	{
		await _sendLock.WaitAsync();
		try { await _send(command.ToByteArray()); }
		finally { _sendLock.Release(); }
	}
}

/// <summary>
/// Marks a method of a feature file that registers the feature's handlers (the constructor calls it)
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class FeatureAttribute : Attribute { }

public partial class DeviceStandIn : IAsyncDisposable
{
	private const string DISCOVERY_STRING = "2_req_vz_list";
	private readonly RallaRenCommandFactory _factory = new(NullLogger<RallaRenCommand>.Instance);
	private readonly Dictionary<ushort, (Func<Session, RallaRenCommand, RallaRenCommand> Handle, bool Auth)> _handlers = [];
	private readonly ConcurrentDictionary<Session, bool> _sessions = new();
	private readonly List<UdpClient> _udp = [];
	private X509Certificate2 _certificate;
	private CancellationTokenSource _cts;
	private WebApplication _web;
	private TcpListener _tcp;
	private bool _disposed;

	public DeviceStandInOptions Options { get; }
	public DeviceState State { get; }
	public bool Online => _cts != null;
	public bool Rebooting { get; private set; }

	/// <summary>
	/// The commands received (the last 1000), in order: what the program sent
	/// </summary>
	public ConcurrentQueue<RallaRenCommand> Received { get; } = new();

	/// <summary>
	/// Raised for every line written to the device log
	/// </summary>
	public event Action<string> Logged;

	/// <summary>
	/// Raised when the listeners are open, at the start and after a reboot
	/// </summary>
	public event Action Started;

	public DeviceStandIn(DeviceStandInOptions options)
	{
		Options = options;
		var serial = int.TryParse(options.Serial, out var number) ? number : options.Serial.GetHashCode();
		var mac = options.Mac ?? $"00:0B:5D:{(byte)(serial >> 16):X2}:{(byte)(serial >> 8):X2}:{(byte)serial:X2}";
		State = new DeviceState
		{
			Serial = options.Serial,
			Model = options.Model,
			FirmwareVersion = options.Firmware,
			BuildNumber = options.Build,
			Name = options.Name ?? $"{options.Model}-{options.Serial}",
			Password = options.Password,
			Mac = mac,
			Mac2 = "02" + mac[2..],
			MacWlan = "06" + mac[2..]
		};
		foreach (var feature in typeof(DeviceStandIn).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(m => m.IsDefined(typeof(FeatureAttribute))))
			feature.Invoke(this, null);
	}

	public static async Task<DeviceStandIn> StartAsync(DeviceStandInOptions options)
	{
		var device = new DeviceStandIn(options);
		await device.StartAsync();
		return device;
	}

	/// <summary>
	/// Opens the discovery listener and the command listener of the device's type
	/// </summary>
	public async Task StartAsync()
	{
		var cts = new CancellationTokenSource();
		var address = IPAddress.Parse(Options.Address);
		var unicast = new UdpClient(new IPEndPoint(address, Options.DiscoveryPort));
		_udp.Add(unicast);
		if (!string.IsNullOrEmpty(Options.BroadcastAddress))
		{
			var broadcast = new UdpClient();
			broadcast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			broadcast.Client.Bind(new IPEndPoint(IPAddress.Parse(Options.BroadcastAddress), Options.DiscoveryPort));
			_udp.Add(broadcast);
		}
		foreach (var udp in _udp)
			_ = AnswerDiscoveryAsync(udp, unicast, cts.Token);

		if (Options.Type == DeviceFamily.VZ1)
		{
			_tcp = new TcpListener(address, Options.VZPort);
			_tcp.Start();
			_ = AcceptTcpAsync(_tcp, cts.Token);
		}
		else
		{
			_certificate ??= CreateCertificate();
			var builder = WebApplication.CreateSlimBuilder();
			builder.Configuration.Sources.Clear();
			builder.Logging.ClearProviders();
			builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
			builder.WebHost.ConfigureKestrel(kestrel =>
			{
				if (Options.Port > 0)
					kestrel.Listen(address, Options.Port);
				if (Options.SecurePort > 0)
					kestrel.Listen(address, Options.SecurePort, listen => listen.UseHttps(_certificate));
			});
			_web = builder.Build();
			_web.UseWebSockets();
			_web.Run(async context =>
			{
				// a VZ connected to a CB is reached at /vz (DeviceStandIn.Home.cs)
				var vz = context.Request.Path == "/vz" && ConnectedVZ is { Rebooting: false };
				if (!context.WebSockets.IsWebSocketRequest || context.Request.Path != Options.Path && !vz)
				{
					context.Response.StatusCode = StatusCodes.Status404NotFound;
					return;
				}
				using var socket = await context.WebSockets.AcceptWebSocketAsync();
				var remote = $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}";
				await (vz ? ServeConnectedVZAsync(socket, remote, cts.Token) : ServeAsync(socket, remote, cts.Token));
			});
			await _web.StartAsync();
		}
		_cts = cts;
		AddLog($"{Options.Type} {State.Model} {State.Serial} up on {Options.Address}");
		Started?.Invoke();
	}

	/// <summary>
	/// Closes the listeners and every connection; the state stays
	/// </summary>
	public async Task StopAsync()
	{
		foreach (var session in _sessions.Keys)
			session.Close();
		if (_cts == null)
			return;
		_cts.Cancel();
		_cts = null;
		foreach (var udp in _udp)
			udp.Dispose();
		_udp.Clear();
		_tcp?.Stop();
		_tcp = null;
		if (_web != null)
		{
			await _web.StopAsync();
			await _web.DisposeAsync();
			_web = null;
		}
		AddLog("down");
	}

	/// <summary>
	/// Goes away for RebootSeconds and comes back with its state (a VZ behind a CB, not started itself: Rebooting meanwhile)
	/// </summary>
	public async Task RebootAsync()
	{
		AddLog("reboot");
		var started = Online;
		Rebooting = true;
		await StopAsync();
		await Task.Delay(TimeSpan.FromSeconds(Options.RebootSeconds));
		Rebooting = false;
		if (!_disposed && started)
			await StartAsync();
	}

	public async ValueTask DisposeAsync()
	{
		_disposed = true;
		_wakeOnLan?.Dispose();
		await StopAsync();
	}

	/// <summary>
	/// Writes a line to the device log (State.Log)
	/// </summary>
	public void AddLog(string text)
	{
		var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {text}";
		lock (State.Log)
			State.Log.Add(line);
		Logged?.Invoke(line);
	}

	/// <summary>
	/// Leaves Ctrl+C and SIGTERM to the process (the default lifetime would take them for the web listener)
	/// </summary>
	private sealed class NoSignalLifetime : IHostLifetime
	{
		public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
		public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	}

	private X509Certificate2 CreateCertificate()
	{
		// self-signed and not issued to the address, as a device's own certificate
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		using var certificate = new CertificateRequest($"CN=RallaRen {Options.Serial}", key, HashAlgorithmName.SHA256)
			.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
		return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
	}

	#region Discovery

	/// <summary>
	/// ?2_req_vz_list?serial&amp;fw&amp;model&amp;x&amp;ETH=n&amp;x&amp;name&amp;vzConnected&amp;presMode&amp;x&amp;mirroring&amp;x&amp;LAN1=ip&amp;LAN2=ip&amp;WLAN=ip (IPs as big-endian int)
	/// </summary>
	private string DiscoveryReply()
	{
		var lan1 = BinaryPrimitives.ReadInt32BigEndian(IPAddress.Parse(Options.Address).GetAddressBytes());
		return $"?{DISCOVERY_STRING}?{State.Serial}&{State.FirmwareVersion}&{State.Model}&0&ETH={State.EthernetMode}&0&{State.Name}&{(ConnectedVZ != null ? 1 : 0)}&0&0&0&0&LAN1={lan1}&LAN2=0&WLAN=0";
	}

	private async Task AnswerDiscoveryAsync(UdpClient listener, UdpClient sender, CancellationToken ct)
	{
		try
		{
			while (!ct.IsCancellationRequested)
			{
				var request = await listener.ReceiveAsync(ct);
				if (Encoding.UTF8.GetString(request.Buffer).Trim() == DISCOVERY_STRING)
					await sender.SendAsync(Encoding.UTF8.GetBytes(DiscoveryReply()), request.RemoteEndPoint, ct);
			}
		}
		catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
	}

	#endregion

	#region Connections and framing

	/// <summary>
	/// Serves one websocket connection: one command per message, its reply as one message.
	/// A feature that opens a websocket itself (e.g. calling in to the management hub) serves it with this too;
	/// opened runs first (e.g. to send a request of the device's own or to take the session as logged in).
	/// </summary>
	public async Task ServeAsync(WebSocket socket, string remote, CancellationToken ct, Func<Session, Task> opened = null)
	{
		var session = new Session(remote, bytes => socket.SendAsync(bytes, WebSocketMessageType.Binary, true, ct), socket.Abort);
		_sessions[session] = true;
		try
		{
			if (opened != null)
				await opened(session);
			var buffer = new byte[65536];
			while (socket.State == WebSocketState.Open)
			{
				using var message = new MemoryStream();
				WebSocketReceiveResult result;
				do
				{
					result = await socket.ReceiveAsync(buffer, ct);
					if (result.MessageType == WebSocketMessageType.Close)
						return;
					message.Write(buffer, 0, result.Count);
				} while (!result.EndOfMessage);
				await HandleAsync(session, message.ToArray());
			}
		}
		catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
		finally
		{
			_sessions.TryRemove(session, out _);
		}
	}

	private async Task AcceptTcpAsync(TcpListener listener, CancellationToken ct)
	{
		try
		{
			while (true)
				_ = ServeTcpAsync(await listener.AcceptTcpClientAsync(ct), ct);
		}
		catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
	}

	/// <summary>
	/// Serves one TCP connection (VZ1): frames one after another on the stream
	/// </summary>
	private async Task ServeTcpAsync(TcpClient client, CancellationToken ct)
	{
		using (client)
		{
			var stream = client.GetStream();
			// VZ1 asks for a login only in the ethernet mode with control (VZEthernetModeFlags.Control)
			var session = new Session(client.Client.RemoteEndPoint?.ToString(), bytes => stream.WriteAsync(bytes, ct).AsTask(), client.Close)
			{
				LoggedIn = (State.EthernetMode & 2) == 0
			};
			_sessions[session] = true;
			try
			{
				while (true)
				{
					var frame = await RallaRenExtensions.ReceiveCommandResponse(ReadAsync, _factory, NullLogger.Instance, ct, false, stream);
					if (!frame.Success)
						break;
					await HandleAsync(session, frame.Data);
				}
			}
			catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
			finally
			{
				_sessions.TryRemove(session, out _);
			}
		}
	}

	private static async Task<int> ReadAsync(ArraySegment<byte> buffer, CancellationToken ct, NetworkStream stream, RallaRenReceiveContext context)
	{
		try
		{
			await stream.ReadExactlyAsync(buffer, ct);
			return buffer.Count;
		}
		catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
		{
			return -1;
		}
	}

	private async Task HandleAsync(Session session, byte[] frame)
	{
		var command = _factory.TryParse(frame);
		if (command == null)
			return;
		Received.Enqueue(command);
		while (Received.Count > 1000)
			Received.TryDequeue(out _);

		RallaRenCommand reply;
		if (!_handlers.TryGetValue(command.Command, out var handler))
			reply = Error(command, RallaRenErrors.InvalidCommand);
		else if (handler.Auth && !session.LoggedIn)
			reply = Error(command, RallaRenErrors.AuthRequired);
		else
		{
			try
			{
				reply = handler.Handle(session, command);
			}
			catch (Exception e)
			{
				AddLog($"0x{command.Command:X4} {command}: {e.Message}");
				reply = Error(command, RallaRenErrors.InvalidParameter);
			}
		}

		if (reply != null)
			await session.SendAsync(reply);
		if (session.AfterReply is { } after)
		{
			// give the reply time to leave before e.g. a reboot drops the connection
			session.AfterReply = null;
			_ = Task.Run(async () =>
			{
				await Task.Delay(200);
				await after();
			});
		}
	}

	#endregion

	#region Handler table and replies

	/// <summary>
	/// Registers the handler of a command: it gets the session and the command and returns the reply (Ack, Reply, Error)
	/// or null for none. auth: the command is answered AuthRequired before a login.
	/// </summary>
	private void On(Cmd command, Func<Session, RallaRenCommand, RallaRenCommand> handler, bool auth = true)
	{
		_handlers[(ushort)command] = (handler, auth);
	}

	/// <summary>
	/// Registers a value: a GET is answered with get(), a SET passes its parameter to set and is acknowledged
	/// (InvalidCommand for a GET without get or a SET without set)
	/// </summary>
	private void Value(Cmd command, Func<byte[]> get, Action<byte[]> set = null, bool auth = true)
	{
		On(command, (_, cmd) =>
		{
			if ((cmd.IsSetCommand ? (object)set : get) == null)
				return Error(cmd, RallaRenErrors.InvalidCommand);
			if (!cmd.IsSetCommand)
				return Reply(cmd, get());
			set(cmd.Param ?? []);
			return Ack(cmd);
		}, auth);
	}

	/// <summary>
	/// A reply with a parameter: the request's header bits and tag, a length field as long as the parameter needs
	/// </summary>
	private RallaRenCommand Reply(RallaRenCommand request, byte[] param)
	{
		var header = HeaderByte(request) & (RallaRenCommand.SET | RallaRenCommand.CMD_2BYTES | RallaRenCommand.HEADER_TAGGED);
		if (param.Length > 0xFFFF)
			header = ((header | RallaRenCommand.HEADER_2BYTES) << 8) | RallaRenCommand.EXT_LENGTH_4BYTES;
		else if (param.Length > 0xFF)
			header |= RallaRenCommand.LENGTH_2BYTES;
		return _factory.Create((ushort)header, request.Command, param, request.Tag);
	}

	/// <summary>
	/// The acknowledge of a SET: the request without parameter
	/// </summary>
	private RallaRenCommand Ack(RallaRenCommand request)
	{
		return _factory.Create(request.Header, request.Command, (byte[])null, request.Tag);
	}

	private RallaRenCommand Error(RallaRenCommand request, RallaRenErrors error)
	{
		var header = (HeaderByte(request) & (RallaRenCommand.SET | RallaRenCommand.CMD_2BYTES | RallaRenCommand.HEADER_TAGGED)) | RallaRenCommand.ERROR;
		return _factory.Create((ushort)header, request.Command, [(byte)error], request.Tag);
	}

	private static int HeaderByte(RallaRenCommand command) => command.Is2ByteHeader ? command.Header >> 8 : command.Header;

	private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text ?? string.Empty);

	#endregion
}
