/*
 * Drives the Commands service directly against three DeviceStandIn devices: a CB, a VZ2 and a VZ1.
 * A shared fixture starts them on loopback addresses, then starts the program configured with the
 * same ports and adds them through POST api/device. Tests look up the program's Device object by
 * serial through IDeviceService and check both the command results and what the DeviceStandIn
 * recorded, such as its name, power flag and received commands. All tests work on the same three
 * devices, so the power and reboot tests end by powering the device on again or waiting for it to
 * come back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Devices;

/// <summary>
/// Device jobs through the program's Commands against device stand-ins (CB, VZ2, VZ1) the program added by address
/// </summary>
[Collection(ProgramCollection.Name)]
public class CommandsTests : IClassFixture<CommandsTests.Devices>
{
	/// <summary>
	/// xUnit creates a new class instance for each test, so every test gets its own two-minute
	/// deadline for its device commands.
	/// </summary>
	private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token;
	private readonly Devices _devices;
	private readonly DeviceStandIn _cb, _vz2, _vz1;
	private readonly Commands _cmds;

	public CommandsTests(Devices devices)
	{
		_devices = devices;
		(_cb, _vz2, _vz1, _cmds) = (devices.CB, devices.VZ2, devices.VZ1, devices.Commands);
	}

	/// <summary>
	/// The started program with a CB, a VZ2 and a VZ1 stand-in it added (POST api/device), shared by the tests
	/// </summary>
	public class Devices : IAsyncLifetime
	{
		/// <summary>
		/// Static, so the three ports are picked once and shared by every DeviceStandIn and by the
		/// program's configuration.
		/// </summary>
		private static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort(), VZPort = TestProgram.FreePort();
		public TestProgram Program { get; private set; }
		public DeviceStandIn CB { get; private set; }
		public DeviceStandIn VZ2 { get; private set; }
		public DeviceStandIn VZ1 { get; private set; }
		public Commands Commands { get; private set; }

		/// <summary>
		/// A short RebootSeconds keeps the offline waits in the reboot and rename tests brief.
		/// </summary>
		public static Task<DeviceStandIn> StartDeviceAsync(string address, DeviceFamily type, string serial, string model, string firmware) =>
			DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = address, Type = type, Serial = serial, Model = model, Firmware = firmware,
				Port = WsPort, SecurePort = WssPort, VZPort = VZPort, RebootSeconds = 2
			});

		public async Task InitializeAsync()
		{
			CB = await StartDeviceAsync("127.0.0.21", DeviceFamily.CB, "1700021", "CB1", "1.60a");
			VZ2 = await StartDeviceAsync("127.0.0.22", DeviceFamily.VZ2, "1700022", "VZ2-UHD", "1.52a");
			VZ1 = await StartDeviceAsync("127.0.0.23", DeviceFamily.VZ1, "1700023", "VZ-C6", "1.20a");
			// The devices are started first so they already answer when the program, told their
			// ports, adds them.
			Program = await TestProgram.StartAsync(new { RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort, VZPort } });
			await Program.LoginAsync();
			foreach (var device in new[] { CB, VZ2, VZ1 })
			{
				var added = await AddAsync(device.Options.Address, "Password");
				// If adding does not give 201, the response body becomes the failure message.
				Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
			}
			// Resolved from the root service provider once all three devices are added.
			Commands = Program.App.Services.GetRequiredService<Commands>();
		}

		public Task<HttpResponseMessage> AddAsync(string address, string password) =>
			Program.Client.PostAsJsonAsync("api/device", new { address, password });

		public async Task DisposeAsync()
		{
			await Program.DisposeAsync();
			foreach (var device in new[] { CB, VZ2, VZ1 })
				await device.DisposeAsync();
		}
	}

	/// <summary>
	/// Looks the device up anew on each call, by the serial the DeviceStandIn reports, so tests get
	/// the program's current Device object.
	/// </summary>
	private Device Device(DeviceStandIn standIn) => _devices.Program.App.Services.GetRequiredService<IDeviceService>().Get(standIn.State.Serial);

	[Fact]
	public async Task LogsInWithTheRightPasswordOnly()
	{
		// A fourth CB of the test's own, disposed when the test ends: adding it with a wrong
		// password gives 400, and the device logs a refusal.
		await using var other = await Devices.StartDeviceAsync("127.0.0.24", DeviceFamily.CB, "1700024", "CB1", "1.60a");
		Assert.Equal(HttpStatusCode.BadRequest, (await _devices.AddAsync("127.0.0.24", "wrong")).StatusCode);
		Assert.Contains(other.State.Log, line => line.Contains("refused"));
		Assert.Equal(HttpStatusCode.Created, (await _devices.AddAsync("127.0.0.24", "Password")).StatusCode);

		// The same check through CBLogin on the shared CB: AccessDenied for the wrong password,
		// Success for the right one.
		Assert.Equal(CommResults.AccessDenied, (await _cmds.CBLogin(_ct, Device(_cb), "wrong", CBAccessLevel.Admin, null)).CommResult);
		Assert.Equal(CommResults.Success, (await _cmds.CBLogin(_ct, Device(_cb), "Password", CBAccessLevel.Admin, null)).CommResult);
	}

	[Fact]
	public async Task ReadsFirmwareVersionMacPowerAndRegion()
	{
		var cb = Device(_cb);
		// Values read through Commands must match what the DeviceStandIn was set up with or holds
		// in its state: firmware, both MAC addresses, power and WLAN region.
		Assert.Equal("1.60a", (await _cmds.GetCBFirmwareVersion(_ct, cb)).Value.Cynap.Version);
		Assert.Equal(_cb.State.Mac, (await _cmds.GetCBMACAddress(_ct, cb, CBInterfaceType.PrimaryLan)).Value);
		Assert.Equal(_cb.State.MacWlan, (await _cmds.GetCBMACAddress(_ct, cb, CBInterfaceType.WLan)).Value);
		Assert.Equal(CBPower.On, (await _cmds.GetCBPower(_ct, cb)).Value);
		Assert.Equal(_cb.State.Region, (await _cmds.GetWPCAdjustmentWLANRegion(_ct, cb)).Value);

		var vz2 = Device(_vz2);
		Assert.Equal("1.52a", (await _cmds.GetVZ2FWVersion(_ct, vz2)).Value);
		Assert.Equal(_vz2.State.Mac, (await _cmds.GetVZ2MACAddress(_ct, vz2, VZ2InterfaceType.LAN)).Value);
		Assert.Equal(VZPower.On, (await _cmds.GetVZPower(_ct, vz2)).Value);

		Assert.Equal("1.20a", (await _cmds.GetVZFWVersion(_ct, Device(_vz1))).Value);
		Assert.Equal(VZPower.On, (await _cmds.GetVZPower(_ct, Device(_vz1))).Value);
	}

	[Fact]
	public async Task Renames()
	{
		Assert.Equal(CommResults.Success, await _cmds.SetCBBoxname(_ct, Device(_cb), "Room 1"));
		// a CB restarts after a new box name
		await WaitUntil(() => !_cb.Online);
		await WaitUntil(() => _cb.Online);
		Assert.Equal("Room 1", (await _cmds.GetCBBoxname(_ct, Device(_cb))).Value);
		Assert.Equal(CommResults.Success, await _cmds.SetVZ2Description(_ct, Device(_vz2), "Room 2"));
		Assert.Equal(CommResults.Success, await _cmds.SetVZDescription(_ct, Device(_vz1), "Room 3"));
		// Checks the names the three devices themselves now hold.
		Assert.Equal(["Room 1", "Room 2", "Room 3"], new[] { _cb, _vz2, _vz1 }.Select(d => d.State.Name));
	}

	[Fact]
	public async Task PowersOffAndOn()
	{
		var cb = Device(_cb);
		// in power saving a CB powered off stays on the network
		_cb.State.PowerDownMode = (byte)CBPowerDownMode.PowerSaving;
		Assert.Equal(CommResults.Success, await _cmds.SetCBPower(_ct, cb, CBPower.Off));
		Assert.Equal(CBPower.Off, (await _cmds.GetCBPower(_ct, cb)).Value);
		Assert.Equal(CommResults.Success, await _cmds.SetCBPower(_ct, cb, CBPower.On));
		Assert.True(_cb.State.Power);

		// VZ2 and VZ1 take different set commands but are both read back with GetVZPower.
		Assert.Equal(CommResults.Success, await _cmds.SetVZ2Power(_ct, Device(_vz2), VZPowerParam.Off));
		Assert.Equal(VZPower.Off, (await _cmds.GetVZPower(_ct, Device(_vz2))).Value);
		Assert.Equal(CommResults.Success, await _cmds.SetVZ2Power(_ct, Device(_vz2), VZPowerParam.On));
		Assert.True(_vz2.State.Power);

		Assert.Equal(CommResults.Success, await _cmds.SetVZPower(_ct, Device(_vz1), VZPowerParam.Off));
		Assert.Equal(VZPower.Off, (await _cmds.GetVZPower(_ct, Device(_vz1))).Value);
		Assert.Equal(CommResults.Success, await _cmds.SetVZPower(_ct, Device(_vz1), VZPowerParam.On));
		Assert.True(_vz1.State.Power);
	}

	[Fact]
	public async Task RebootsAndAnswersAgainAfterwards()
	{
		Assert.Equal(CommResults.Success, await _cmds.SetCBSystemReboot(_ct, Device(_cb), CBRebootAction.Immediate));
		await WaitUntil(() => !_cb.Online);
		// While the CB is rebooting, a command sent to it must not succeed.
		Assert.NotEqual(CommResults.Success, (await _cmds.GetCBPower(_ct, Device(_cb))).CommResult);
		await WaitUntil(() => _cb.Online);
		Assert.Equal(CBPower.On, (await _cmds.GetCBPower(_ct, Device(_cb))).Value);
	}

	/// <summary>
	/// Slips that gave wrong bytes: a fixed text for the download URL, long parameters with a 1-byte length or the length as header
	/// </summary>
	[Fact]
	public async Task LongParametersAndTheDownloadUrlReachTheDevice()
	{
		var cb = Device(_cb);
		const string url = "http://127.0.0.1:1/cb1.raucb";
		await _cmds.CBFirmwareDownload(cb, _ct, url, "1.62a");
		await _cmds.CBRaucFirmwareDownload(cb, _ct, url);
		// Both download commands send CB_FirmwareDownload, and each parameter must be exactly the
		// URL in UTF-8.
		Assert.All(_cb.Received.Where(c => c.Command == (ushort)Cmd.CB_FirmwareDownload), c => Assert.Equal(url, Encoding.UTF8.GetString(c.Param)));

		// 300 bytes, more than a one-byte length can describe; the byte cast wraps, so the values
		// run 0 to 255 and then 0 to 43.
		var blob = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
		await _cmds.RestoreSystemSettings(_ct, cb, blob, CBSystemRestoreAction.RestoreWithRollback);
		// The restore parameter must be the action byte followed by the whole blob.
		Assert.Equal([(byte)CBSystemRestoreAction.RestoreWithRollback, .. blob], _cb.Received.Last(c => c.Command == (ushort)Cmd.CB_SystemSettingsRestore).Param);

		var message = new string('m', 300);
		await _cmds.SetAdminMessage(_ct, cb, CBAdminMessageType.Url, CBAdminMessageAction.Start, message);
		// The parameter must end with the full 300-character message; whatever comes before it is
		// not checked.
		Assert.EndsWith(message, Encoding.UTF8.GetString(_cb.Received.Last(c => c.Command == (ushort)Cmd.CB_AdminMessage).Param));
	}

	private static async Task WaitUntil(Func<bool> condition)
	{
		// Polls up to 200 times, 50 ms apart (about 10 seconds), then asserts, so a timeout fails
		// the test instead of passing silently.
		for (var i = 0; i < 200 && !condition(); i++)
			await Task.Delay(50);
		Assert.True(condition());
	}
}
