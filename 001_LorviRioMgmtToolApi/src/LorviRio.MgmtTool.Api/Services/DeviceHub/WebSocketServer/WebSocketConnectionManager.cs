/*
 * Tracks each hub websocket under an integer id, along with its login, onboarding and busy state,
 * and keeps a second map from device id to the socket that device currently uses. AddSocket
 * registers a socket. Login or SetDeviceSocketMap ties it to a device id, and Connect pairs a UI
 * socket with a device socket. Lookups by socket id read the dictionary directly, while lookups by
 * WebSocket scan every connection. Stopping a socket cancels the token source in its context;
 * RemoveSocket also drops its device-map entries, cancels the UI sockets paired with it and closes
 * its output side. Both maps are concurrent dictionaries, but the fields of a connection are
 * changed without locks.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

/// <summary>
/// Keeps the websockets opened to the management hub: devices (CB) after their reverse login, and web-ui sockets (UI) connected to a device socket.
/// </summary>
public class WebSocketConnectionManager : IWebSocketConnectionManager
{
	/// <summary>
	/// Per-socket record; SocketId, Socket and Context are fixed at AddSocket, the rest change over
	/// the socket's life.
	/// </summary>
	private class Connection
	{
		public int SocketId { get; init; }
		public WebSocket Socket { get; init; }
		public ConnectionContext Context { get; init; }
		public string MacAddress { get; set; }
		public bool LoggedIn { get; set; }
		/// <summary>
		/// CanOnboardDevice refuses only while this is Onboarding, so both Pending and Onboarded
		/// allow a new onboarding.
		/// </summary>
		public OnboardingState Onboarding { get; set; } = OnboardingState.Pending;
		/// <summary>
		/// Starts at DateTime.MinValue, so a reverse login is accepted until SetBusy pushes this
		/// into the future.
		/// </summary>
		public DateTime BusyUntil { get; set; }
		/// <summary>
		/// Set only by Connect, on UI connections, and holds the id of the device socket they are
		/// paired with.
		/// </summary>
		public int? ConnectedCbSocketId { get; set; }
	}

	private readonly ConcurrentDictionary<int, Connection> _connections = new();
	/// <summary>
	/// Device id to socket id; an entry may still name a socket already gone from _connections,
	/// which TryGetSocketId checks for.
	/// </summary>
	private readonly ConcurrentDictionary<string, int> _deviceSockets = new();
	private readonly ILogger<WebSocketConnectionManager> _logger;
	private readonly IRallaRenCommandFactory _commandFactory;
	/// <summary>
	/// Interlocked.Increment gives concurrent adds distinct ids, starting at 1.
	/// </summary>
	private int _lastSocketId;

	public WebSocketConnectionManager(ILogger<WebSocketConnectionManager> logger, IRallaRenCommandFactory commandFactory)
	{
		_logger = logger;
		_commandFactory = commandFactory;
	}

	/// <summary>
	/// Linear scan over all connections; a null socket returns null without scanning.
	/// </summary>
	private Connection Find(WebSocket socket) => socket == null ? null : _connections.Values.FirstOrDefault(c => c.Socket == socket);

	private Connection Find(int socketId) => _connections.TryGetValue(socketId, out var connection) ? connection : null;

	public void AddSocket(WebSocket socket, ConnectionContext context)
	{
		var socketId = Interlocked.Increment(ref _lastSocketId);
		// Ensures a token source exists for CancelSocketListening to cancel; one the caller
		// already set is kept.
		context.CancellationTokenSource ??= new CancellationTokenSource();
		_connections[socketId] = new Connection { SocketId = socketId, Socket = socket, Context = context };
		_logger.LogDebug("/SC={socketId} {type}-socket added", socketId, context.Type);
	}

	public async Task RemoveSocket(int socketId)
	{
		// An unknown or already removed id returns here, so a second call for the same socket does
		// nothing.
		if (!_connections.TryRemove(socketId, out var connection))
			return;

		// The matches are copied with ToList before removing; removing by key/value pair leaves an
		// entry alone if it was meanwhile remapped to another socket.
		foreach (var entry in _deviceSockets.Where(x => x.Value == socketId).ToList())
			_deviceSockets.TryRemove(entry);

		// web-ui sockets can't work without their device
		foreach (var ui in _connections.Values.Where(c => c.ConnectedCbSocketId == socketId))
			CancelSocketListening(ui.SocketId);

		CancelSocketListening(connection);
		try
		{
			// CloseOutputAsync is only tried in these two states, with a one-second limit so an
			// unresponsive peer cannot stall removal; any failure is only logged.
			if (connection.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
			{
				using var cts = new CancellationTokenSource(1000);
				await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "/SC={socketId} Closing socket failed", socketId);
		}
		_logger.LogDebug("/S={serial}/SC={socketId} {type}-socket removed", connection.Context.DeviceId, socketId, connection.Context.Type);
	}

	public WebSocket GetSocket(int socketId) => Find(socketId)?.Socket;

	/// <summary>
	/// Null when the socket is unknown, not paired, or its device socket has been removed.
	/// </summary>
	public WebSocket GetConnectedCbSocket(int socketId) =>
		Find(socketId)?.ConnectedCbSocketId is int cbSocketId ? GetSocket(cbSocketId) : null;

	public WebSocket GetConnectedUiSocket(int socketId, int tag) =>
		_connections.Values.FirstOrDefault(c => c.ConnectedCbSocketId == socketId && c.Socket.State == WebSocketState.Open)?.Socket;

	public string GetMacAddress(WebSocket socket) => Find(socket)?.MacAddress;

	/// <summary>
	/// Returns -1 for a socket that is not registered.
	/// </summary>
	public int GetSocketId(WebSocket socket) => Find(socket)?.SocketId ?? -1;

	public bool IsCbUi(WebSocket socket) => Find(socket)?.Context.Type == WebSocketType.UI;

	/// <summary>
	/// True only with a live mapping whose socket is also in the Open state.
	/// </summary>
	public bool IsDeviceConnected(string deviceId) =>
		TryGetSocket(deviceId, out var socket) && socket.State == WebSocketState.Open;

	public bool IsLoggedIn(WebSocket socket) => Find(socket)?.LoggedIn == true;

	public bool IsOnboarded(WebSocket socket) => Find(socket)?.Onboarding == OnboardingState.Onboarded;

	/// <summary>
	/// For a UI socket this yields its device socket (zero or one item); for a device socket it
	/// yields every UI socket paired with it.
	/// </summary>
	public IEnumerable<WebSocket> GetConnectedSockets(int socketId)
	{
		var connection = Find(socketId);
		if (connection == null)
			return [];

		if (connection.ConnectedCbSocketId is int cbSocketId)
			return GetSocket(cbSocketId) is { } cbSocket ? [cbSocket] : [];

		return _connections.Values.Where(c => c.ConnectedCbSocketId == socketId).Select(c => c.Socket).ToList();
	}

	public List<WebSocket> GetAllSockets() => _connections.Values.Select(c => c.Socket).ToList();

	public void Login(int socketId, string deviceId, string macAddress)
	{
		var connection = Find(socketId);
		if (connection == null)
			return;

		connection.LoggedIn = true;
		connection.MacAddress = macAddress;
		// The device id goes into the shared context, so TryGetDeviceId and logging see it from
		// now on.
		connection.Context.DeviceId = deviceId;

		// a device logging in again on a new socket leaves its old socket behind
		if (_deviceSockets.TryGetValue(deviceId, out var oldSocketId) && oldSocketId != socketId)
		{
			_logger.LogInformation("/S={serial}/SC={socketId} Logged in again, stop listening on previous socket {oldSocketId}", deviceId, socketId, oldSocketId);
			CancelSocketListening(oldSocketId);
		}
		_deviceSockets[deviceId] = socketId;
	}

	/// <summary>
	/// Sends an error reply to the reverse login and closes the output side with the error text;
	/// the finally block cancels listening whether or not sending worked.
	/// </summary>
	public async Task RequestReconnect(WebSocket socket, CancellationToken cancellationToken, RallaRenErrors error)
	{
		var connection = Find(socket);
		if (connection == null)
			return;

		try
		{
			// rejecting the login makes the device log in again on a new connection
			var reply = _commandFactory.Create(0x09, (ushort)Cmd.ReverseLoginRequest).CreateErrorReply((byte)error);
			await socket.SendAsync(reply.ToByteArray(), WebSocketMessageType.Binary, true, cancellationToken);
			await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, error.ToMessage(), cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "/S={serial}/SC={socketId} Request to reconnect failed", connection.Context.DeviceId, connection.SocketId);
		}
		finally
		{
			CancelSocketListening(connection);
		}
	}

	public void Connect(WebSocket uiSocket, WebSocket cbSocket)
	{
		var ui = Find(uiSocket);
		var cb = Find(cbSocket);
		// Does nothing when either socket is unregistered.
		if (ui != null && cb != null)
			ui.ConnectedCbSocketId = cb.SocketId;
	}

	public void UpdateOnboardingState(int socketId, OnboardingState onboarding = OnboardingState.Onboarded)
	{
		if (Find(socketId) is { } connection)
			connection.Onboarding = onboarding;
	}

	public bool TryGetDeviceId(WebSocket socket, out string deviceId)
	{
		deviceId = Find(socket)?.Context.DeviceId;
		return !string.IsNullOrEmpty(deviceId);
	}

	/// <summary>
	/// A UI socket paired with a live device socket reports the device's id; otherwise the socket's
	/// own id is used, and a null or empty id returns false.
	/// </summary>
	public bool TryGetDeviceIdOrConnectedDeviceId(WebSocket socket, out string deviceId)
	{
		var connection = Find(socket);
		if (connection?.ConnectedCbSocketId is int cbSocketId && Find(cbSocketId) is { } cb)
			connection = cb;

		deviceId = connection?.Context.DeviceId;
		return !string.IsNullOrEmpty(deviceId);
	}

	public bool TryGetSocket(string deviceId, out WebSocket socket)
	{
		socket = TryGetSocketId(deviceId, out var socketId) ? GetSocket(socketId) : null;
		return socket != null;
	}

	public void HandleDeviceDeletion(string serialNumber)
	{
		if (TryGetSocket(serialNumber, out var socket))
		{
			_logger.LogInformation("/S={serial} Device deleted, request reconnect", serialNumber);
			// Not awaited; the 5-second token bounds the send and close inside RequestReconnect.
			_ = RequestReconnect(socket, new CancellationTokenSource(5000).Token, RallaRenErrors.AccessDenied);
		}
	}

	public void SetDeviceSocketMap(string deviceId, int socketId)
	{
		if (Find(socketId) is { } connection)
			connection.Context.DeviceId ??= deviceId;
		_deviceSockets[deviceId] = socketId;
	}

	/// <summary>
	/// Removes only the mapping; the socket itself stays registered.
	/// </summary>
	public void ClearDeviceSocketMap(string deviceId) => _deviceSockets.TryRemove(deviceId, out _);

	public bool TryGetSocketId(string deviceId, out int socketId)
	{
		socketId = -1;
		// A null or empty id returns false with -1; after a map miss TryGetValue leaves socketId
		// at 0, so callers must go by the return value.
		return !string.IsNullOrEmpty(deviceId) && _deviceSockets.TryGetValue(deviceId, out socketId) && _connections.ContainsKey(socketId);
	}

	public bool TryGetVLinkProUrl(string deviceId, out string vLinkProUrl)
	{
		vLinkProUrl = TryGetSocketId(deviceId, out var socketId) ? Find(socketId)?.Context.Url : null;
		return !string.IsNullOrEmpty(vLinkProUrl);
	}

	/// <summary>
	/// Needs a live, logged-in connection that is not currently in the Onboarding state.
	/// </summary>
	public bool CanOnboardDevice(string serialNumber) =>
		TryGetSocketId(serialNumber, out var socketId) && Find(socketId) is { LoggedIn: true } connection
		&& connection.Onboarding != OnboardingState.Onboarding;

	public async ValueTask ValidateSocket(WebSocket socket, CancellationToken cancellationToken)
	{
		// Unregistered sockets are ignored; a known socket in any state other than Open or
		// CloseReceived is removed.
		if (Find(socket) is { } connection && socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
			await RemoveSocket(connection.SocketId);
	}

	/// <summary>
	/// UI sockets are accepted once paired. A device socket may send a reverse login only after
	/// BusyUntil, e.g. SetBusy(id, now + 30 s) refuses it for 30 seconds, and any other command
	/// needs LoggedIn.
	/// </summary>
	public bool AcceptClientCommand(WebSocket socket, Cmd command)
	{
		var connection = Find(socket);
		if (connection == null)
			return false;

		if (connection.Context.Type == WebSocketType.UI)
			return connection.ConnectedCbSocketId != null;

		if (command == Cmd.ReverseLoginRequest)
			return DateTime.UtcNow >= connection.BusyUntil;

		return connection.LoggedIn;
	}

	public void CancelSocketListening(int socketId)
	{
		if (Find(socketId) is { } connection)
			CancelSocketListening(connection);
	}

	private void CancelSocketListening(Connection connection)
	{
		try
		{
			// Cancel throws ObjectDisposedException once the source is disposed; that case is
			// ignored, so cancelling an ended socket has no effect.
			connection.Context.CancellationTokenSource?.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	public void SetBusy(int socketId, DateTime busyUntil)
	{
		if (Find(socketId) is { } connection)
			connection.BusyUntil = busyUntil;
	}
}
