// Stand-in for a RallaRen device: login, identity (firmware version, build, serial, model, MAC), name, power, screensaver,
// region and reboot, for the three families: CB (codes 0xCBxx-0xCDxx), VZ2 (0x40xx-0x44xx, and the VZ1 power code) and
// VZ1 (codes below 256). A CB powered off in a power-down mode other than power saving goes off the network as at a reboot;
// a Wake-on-LAN magic packet (6 x 0xFF, 16 x the MAC) with one of its MACs on <BroadcastAddress, or Address>:<WakeOnLanPort>
// powers it on again. See DeviceStandIn.cs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceStandInOptions
{
	public int WakeOnLanPort { get; set; } = 9;
}

public partial class DeviceStandIn
{
	private UdpClient _wakeOnLan;

	[Feature]
	private void RegisterSystem()
	{
		// CB: login [level, length, password, (length, PIN)]; the remote admin PIN is not required (0)
		On(Cmd.CB_Login, (session, cmd) => Login(session, cmd, Encoding.UTF8.GetString(cmd.Param, 2, cmd.Param[1]) == State.Password), auth: false);
		Value(Cmd.CB_RemoteAdminPIN, () => [State.RemoteAdminPin], auth: false);
		Value(Cmd.CB_RemoteAdminPinOnlyWhilePresenting, () => [0], auth: false);
		Value(Cmd.CB_FWVersion, VersionJson);
		Value(Cmd.CB_RaucFWVersion, VersionJson);
		// the serial number needs no login: the program checks the address of a device calling home with it
		Value(Cmd.CB_Serialnumber, SerialBytes, auth: false);
		Value(Cmd.CB_Model, () => Ascii(State.Model));
		// a CB restarts after a new box name (the program waits for it to go off and come back)
		On(Cmd.CB_BoxName, (session, cmd) =>
		{
			if (!cmd.IsSetCommand)
				return Reply(cmd, Ascii(State.Name));
			Rename(Encoding.ASCII.GetString(cmd.Param ?? []));
			session.AfterReply = RebootAsync;
			return Ack(cmd);
		});
		Value(Cmd.CB_Power, () => [(byte)(State.Power ? 1 : 0)], p => SetScreensaver(p[0] == (byte)CBPower.On ? 0 : 1));
		Value(Cmd.CB_PowerDownMode, () => [State.PowerDownMode]);
		Value(Cmd.CB_ScreensaverState, () => [State.Screensaver], p => SetScreensaver(p[0]));
		Value(Cmd.CB_ScreensaverOff, null, p => SetScreensaver(p[0]));
		// [delete recordings, delete snapshots, CBPowerOffMode]: the modes number as the screensaver states they lead to
		Value(Cmd.CB_EndPresentation, null, p => SetScreensaver(p[2]));
		// the interface in the parameter (CBInterfaceType); the program asks with a GET or a SET header
		On(Cmd.CB_LAN1_MAC, (_, cmd) => Reply(cmd, Convert.FromHexString((cmd.Param?[0] switch { 1 => State.Mac2, 2 => State.MacWlan, _ => State.Mac }).Replace(":", ""))));
		Value(Cmd.CB_WPCAdjustmentWLANRegion, () => [State.Region]);
		Value(Cmd.CB_SetRegionSelection, () => [State.Region, State.Country], p =>
		{
			(State.Region, State.Country) = (p[0], p[1]);
			AddLog($"region {p[0]}, country {p[1]}");
		});
		On(Cmd.CB_SystemReboot, Reboot);

		// VZ2: login [level, password]
		On(Cmd.VZ2_LoginLevel, (session, cmd) => Login(session, cmd, Encoding.UTF8.GetString(cmd.Param, 1, cmd.Param.Length - 1) == State.Password), auth: false);
		Value(Cmd.VZ2_FWVersion, () => Ascii(State.FirmwareVersion));
		Value(Cmd.VZ2_BuildNumber, () => Ascii(State.BuildNumber));
		Value(Cmd.VZ2_SerialNumber, SerialBytes, auth: false);
		Value(Cmd.VZ2_Description, () => Ascii(State.Name), p => Rename(Encoding.ASCII.GetString(p)));
		Value(Cmd.VZ2_DisplayName, () => Ascii(State.Name));
		Value(Cmd.VZ2_LAN0_MAC, () => Ascii(State.Mac));
		Value(Cmd.VZ2_LAN1_MAC, () => Ascii(State.Mac2));
		Value(Cmd.VZ2_PowerOff, null, p => SetPower(p[0]));
		Value(Cmd.VZ2_StandbyMode, () => [State.StandbyMode]);

		// VZ1: a login only in the ethernet mode with control, from full access (no single user presenting)
		Value(Cmd.VZ_EthernetMode, () => [(byte)State.EthernetMode], auth: false);
		On(Cmd.VZ_SIPLoginState, (session, cmd) => Reply(cmd, [(byte)(((byte)VZSIPAccessLevel.Full << 1) | (session.LoggedIn ? 1 : 0))]), auth: false);
		On(Cmd.VZ_SessionID, (session, cmd) => Reply(cmd, session.SessionId), auth: false);
		On(Cmd.VZ_Login, VZLogin, auth: false);
		Value(Cmd.VZ_FWVersion, () => Ascii(State.FirmwareVersion));
		Value(Cmd.VZ_BuildNumber, () => Ascii(State.BuildNumber));
		Value(Cmd.VZ_SerialNumber, SerialBytes);
		Value(Cmd.VZ_Model, () => Ascii(State.Model));
		Value(Cmd.VZ_Description, () => Ascii(State.Name), p => Rename(Encoding.ASCII.GetString(p)));
		Value(Cmd.VZ_Power, () => [(byte)(State.Power ? 1 : 0)], p => SetPower(p[0]));
		Value(Cmd.VZ_PowerDownMode, () => [State.PowerDownMode]);

		// started again otherwise (e.g. switched on at the device), it no longer waits for the magic packet
		Started += () =>
		{
			_wakeOnLan?.Dispose();
			_wakeOnLan = null;
		};
	}

	private RallaRenCommand Login(Session session, RallaRenCommand cmd, bool passwordMatches)
	{
		AddLog(passwordMatches ? $"login from {session.Remote}" : $"login from {session.Remote} refused: wrong password");
		if (!passwordMatches)
			return Error(cmd, RallaRenErrors.AccessDenied);
		session.LoggedIn = true;
		return Ack(cmd);
	}

	/// <summary>
	/// VZ1 login [MD5 hash (16), user (16), client address (4)]: the hash of session id (4), user (16), password (10), address (4)
	/// </summary>
	private RallaRenCommand VZLogin(Session session, RallaRenCommand cmd)
	{
		var hashed = new byte[34];
		session.SessionId.CopyTo(hashed, 0);
		Array.Copy(cmd.Param, 16, hashed, 4, 16);
		Encoding.UTF8.GetBytes(State.Password).CopyTo(hashed, 20);
		Array.Copy(cmd.Param, 32, hashed, 30, 4);
		return Login(session, cmd, MD5.HashData(hashed).AsSpan().SequenceEqual(cmd.Param.AsSpan(0, 16)));
	}

	private RallaRenCommand Reboot(Session session, RallaRenCommand cmd)
	{
		session.AfterReply = RebootAsync;
		return Ack(cmd);
	}

	private byte[] VersionJson() => JsonSerializer.SerializeToUtf8Bytes(new
	{
		cynap = new
		{
			version = State.FirmwareVersion,
			buildnumber = State.BuildNumber,
			stage = "release",
			model = State.Model,
			rauc_supported = string.CompareOrdinal("1.56a", State.FirmwareVersion) <= 0
		}
	});

	private byte[] SerialBytes() => BinaryHelper.Int2Be(int.Parse(State.Serial));

	private void Rename(string name)
	{
		State.Name = name;
		AddLog($"renamed to {name}");
	}

	/// <summary>
	/// VZPowerParam: off, on, toggle
	/// </summary>
	private void SetPower(byte param)
	{
		var on = param == (byte)VZPowerParam.Toggle ? !State.Power : param == (byte)VZPowerParam.On;
		SetScreensaver(on ? 0 : 1);
	}

	/// <summary>
	/// CBScreensaverState: off (on and showing), standby (power off), screen off, screensaver
	/// </summary>
	private void SetScreensaver(int state)
	{
		State.Screensaver = (byte)state;
		State.Power = state != (byte)CBScreensaverState.Standby;
		AddLog($"power {(State.Power ? "on" : "off")}, screensaver {state}");
		if (Options.Type == DeviceFamily.CB && !State.Power && State.PowerDownMode != (byte)CBPowerDownMode.PowerSaving)
			_ = Task.Run(async () =>
			{
				// once the reply has left
				await Task.Delay(200);
				await GoOffUntilWokenAsync();
			});
	}

	/// <summary>
	/// Closes its listeners (as a reboot does) and waits for a magic packet with one of its MACs, then powers on and starts again
	/// </summary>
	private async Task GoOffUntilWokenAsync()
	{
		if (State.Power || !Online)
			return;
		var wol = new UdpClient();
		wol.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		var address = string.IsNullOrEmpty(Options.BroadcastAddress) ? Options.Address : Options.BroadcastAddress;
		wol.Client.Bind(new IPEndPoint(IPAddress.Parse(address), Options.WakeOnLanPort));
		_wakeOnLan = wol;
		await StopAsync();
		AddLog($"off the network, Wake-on-LAN on {address}:{Options.WakeOnLanPort}");
		var packets = new[] { State.Mac, State.Mac2, State.MacWlan }
			.Select(mac => "FFFFFFFFFFFF" + string.Concat(Enumerable.Repeat(mac.Replace(":", "").ToUpperInvariant(), 16))).ToList();
		try
		{
			string packet;
			do packet = Convert.ToHexString((await wol.ReceiveAsync()).Buffer);
			while (!packets.Contains(packet));
		}
		catch (Exception e) when (e is ObjectDisposedException or SocketException)
		{
			return;
		}
		AddLog("woken by Wake-on-LAN");
		SetScreensaver((byte)CBScreensaverState.Off);
		await StartAsync();
	}
}
