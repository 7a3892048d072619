// Stand-in for a RallaRen device: the call-in to the program's management hub (--Hub ws://<server>/mgmt --Secret <secret>).
// After each start it opens a websocket to Hub and sends the reverse login (CB_RemoteLogin: hash of the client nonce, client
// nonce, serial as big-endian int, MAC text); it takes the hub's answer [hash of both nonces, server nonce] when the hash
// matches, and then answers the hub's tagged requests as any session and pushes its state changes untagged (what a GET of
// power, power-down mode, presenting state, admin message, firmware and download progress answers, when it changes).
// Refused (error reply or ERRORS), or disconnected, it calls in again after HubRetrySeconds.
// The hash is computed here as CryptoService does: the first 16 bytes of HMAC-SHA256(UTF-8 secret, nonce).
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceStandInOptions
{
	public string Hub { get; set; }
	public string Secret { get; set; }
	public int HubRetrySeconds { get; set; } = 5;
}

public partial class DeviceState
{
	public byte PresentingState { get; set; }
}

public partial class DeviceStandIn
{
	private static readonly Cmd[] PushCommands = [Cmd.CB_Power, Cmd.CB_PowerDownMode, Cmd.CB_PresentingState, Cmd.CB_AdminMessage,
		Cmd.CB_FWUpdateStatus, Cmd.CB_RaucUpdateStatus, Cmd.CB_WebUpdate];
	private byte[] _hubNonce;
	private CancellationToken _hubToken;

	[Feature]
	private void RegisterHub()
	{
		Value(Cmd.CB_PresentingState, () => [State.PresentingState]);
		// the address of an interface (CBInterfaceType), read at the onboarding: the device's own on the primary LAN
		On(Cmd.CB_LAN1_IP, (_, cmd) => Reply(cmd, cmd.Param?.FirstOrDefault() is null or 0 ? IPAddress.Parse(Options.Address).GetAddressBytes() : new byte[4]));
		// the hub's answer to the reverse login, or its error reply
		On(Cmd.CB_RemoteLogin, (session, cmd) =>
		{
			if (cmd.IsErrorReply || cmd.Param?.Length != 32 || !HubHash([.. _hubNonce, .. cmd.Param[16..]]).SequenceEqual(cmd.Param[..16]))
			{
				HubRefused(session, cmd.IsErrorReply ? $"error {cmd.Param?.FirstOrDefault()}" : "wrong hash");
				return null;
			}
			session.LoggedIn = true;
			AddLog("hub login accepted");
			_ = PushChangesAsync(session, _hubToken);
			return null;
		}, auth: false);
		// [command (2), error, (retry after (2))]
		On(Cmd.ERRORS, (session, cmd) =>
		{
			if (cmd.Param?.Length >= 3 && BinaryPrimitives.ReadUInt16BigEndian(cmd.Param) == (ushort)Cmd.CB_RemoteLogin)
				HubRefused(session, $"error {cmd.Param[2]}");
			return Ack(cmd);
		}, auth: false);
		Started += () =>
		{
			if (!string.IsNullOrEmpty(Options.Hub))
				_ = CallInAsync(_hubToken = _cts.Token);
		};
	}

	private void HubRefused(Session session, string reason)
	{
		AddLog($"hub login refused: {reason}");
		session.AfterReply = () => Task.Run(session.Close);
	}

	private byte[] HubHash(byte[] nonce) => HMACSHA256.HashData(Encoding.UTF8.GetBytes(Options.Secret ?? ""), nonce)[..16];

	private async Task CallInAsync(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			try
			{
				using var socket = new ClientWebSocket();
				await socket.ConnectAsync(new Uri(Options.Hub), ct);
				AddLog($"hub {Options.Hub} connected");
				await ServeAsync(socket, Options.Hub, ct, session =>
				{
					_hubNonce = RandomNumberGenerator.GetBytes(16);
					var serial = new byte[4];
					BinaryPrimitives.WriteInt32BigEndian(serial, int.Parse(State.Serial));
					return session.SendAsync(_factory.Create(0x09, (ushort)Cmd.CB_RemoteLogin, [.. HubHash(_hubNonce), .. _hubNonce, .. serial, .. Ascii(State.Mac)], null));
				});
				AddLog("hub disconnected");
			}
			catch (Exception e) when (e is WebSocketException or HttpRequestException or IOException)
			{
				AddLog($"hub {Options.Hub}: {e.Message}");
			}
			try { await Task.Delay(TimeSpan.FromSeconds(Options.HubRetrySeconds), ct); }
			catch (OperationCanceledException) { }
		}
	}

	/// <summary>
	/// Sends what a GET of a push command answers whenever it differs from what was sent last
	/// </summary>
	private async Task PushChangesAsync(Session session, CancellationToken ct)
	{
		var sent = PushCommands.ToDictionary(c => c, c => PushValue(session, c)?.Param);
		while (!ct.IsCancellationRequested && _sessions.ContainsKey(session))
		{
			await Task.Delay(200);
			foreach (var command in PushCommands)
				if (PushValue(session, command) is { } value && !value.Param.SequenceEqual(sent[command] ?? []))
				{
					sent[command] = value.Param;
					AddLog($"push 0x{(ushort)command:X4} {Convert.ToHexString(value.Param)}");
					await session.SendAsync(value);
				}
		}
	}

	private RallaRenCommand PushValue(Session session, Cmd command)
	{
		try
		{
			return _handlers.TryGetValue((ushort)command, out var handler)
				&& handler.Handle(session, _factory.Create(0x08, (ushort)command)) is { IsErrorReply: false, Param: not null } reply ? reply : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
