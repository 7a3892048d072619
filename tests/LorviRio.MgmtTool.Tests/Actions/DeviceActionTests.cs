using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Shared.Interfaces;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Actions;

/// <summary>
/// User actions on devices as the web-app starts them (POST api/deviceaction/{action}, answer on the hub connection)
/// against device stand-ins the program added by address
/// </summary>
[Collection(ProgramCollection.Name)]
public class DeviceActionTests : IClassFixture<DeviceActionTests.Setup>
{
	private readonly Setup _s;

	public DeviceActionTests(Setup setup) => _s = setup;

	/// <summary>
	/// The started program with the device stand-ins it added and a hub connection that collects the action responses;
	/// the licence server is the stand-in (it refuses), the settings folder holds a backup of the device Gone
	/// </summary>
	public class Setup : IAsyncLifetime
	{
		public static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort(), VZPort = TestProgram.FreePort(), WolPort = TestProgram.FreePort(),
			DiscoveryPort = TestProgram.FreePort();
		/// <summary>
		/// A fresh temp folder per run, deleted in DisposeAsync.
		/// </summary>
		private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), "lorvirio-settings-" + Guid.NewGuid().ToString("N"));
		public string BackupFile { get; private set; }
		private WebApplication _licenceServer;
		public ConcurrentQueue<string> LicenceRequests { get; } = new();
		public TestProgram Program { get; private set; }
		public DeviceStandIn CB, VZ2, VZ1, Rebooting, Gone, Spare, Named, Moved;
		public HubConnection Hub { get; private set; }
		public ConcurrentDictionary<Guid, JObject> Responses { get; } = new();
		/// <summary>
		/// This order drives both adding the devices to the program and disposing of them.
		/// </summary>
		private DeviceStandIn[] All => [CB, VZ2, VZ1, Rebooting, Gone, Spare, Named, Moved];

		private static Task<DeviceStandIn> StartDeviceAsync(int address, DeviceFamily type, string model, string firmware) =>
			DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = $"127.0.0.{address}", Type = type, Serial = $"17000{address}", Model = model, Firmware = firmware,
				Port = WsPort, SecurePort = WssPort, VZPort = VZPort, DiscoveryPort = DiscoveryPort, RebootSeconds = 2
			});

		public async Task InitializeAsync()
		{
			CB = await StartDeviceAsync(31, DeviceFamily.CB, "CB1", "1.60a");
			VZ2 = await StartDeviceAsync(32, DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			VZ1 = await StartDeviceAsync(33, DeviceFamily.VZ1, "VZ-C6", "1.20a");
			Rebooting = await StartDeviceAsync(34, DeviceFamily.CB, "CB1", "1.60a");
			Gone = await StartDeviceAsync(35, DeviceFamily.CB, "CB1", "1.60a");
			Spare = await StartDeviceAsync(36, DeviceFamily.CB, "CB1", "1.60a");
			Named = await StartDeviceAsync(37, DeviceFamily.CB, "CB1", "1.60a");
			Moved = await StartDeviceAsync(38, DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			// The backup goes into a folder named after Gone's serial; the file is first written
			// with one byte and rewritten with Gone's settings once the key is set.
			var backup = Directory.CreateDirectory(Path.Combine(_settingsPath, Gone.State.Serial));
			BackupFile = Path.Combine(backup.FullName, "settings_1.60a_2026-01-02_03-04-05.enc");
			File.WriteAllBytes(BackupFile, [0]);

			var licenceUrl = $"http://127.0.0.1:{TestProgram.FreePort()}";
			_licenceServer = FpMgmtStandIn.Create(["--urls", licenceUrl, "--Root", _settingsPath]);
			// Logging after next() records the final status, as "METHOD path status", for
			// AReplacementRequestIsRefusedByTheLicenceServer.
			_licenceServer.Use(async (context, next) =>
			{
				await next();
				LicenceRequests.Enqueue($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
			});
			await _licenceServer.StartAsync();

			// Polling every 3 s with direct discovery only, so devices are found by the addresses
			// added below.
			Program = await TestProgram.StartAsync(new
			{
				RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort, VZPort },
				CommunicationOptions = new { DeviceDiscoveryPort = DiscoveryPort },
				DeviceManagement = new
				{
					DeviceDiscoveryEnabled = true, PollCycleSeconds = 3, DiscoveryTimeout = 1000, StatusConnectedThreshold = 8,
					DeviceDiscoveryOptions = new { Broadcast = false, Multicast = false, Direct = true },
					WakeOnLanPort = WolPort, WakeOnLanWaitSeconds = 20
				},
				FeaturePack = new { ManagementServiceURL = licenceUrl },
				SettingsManagement = new { LocalDirectory = _settingsPath },
			});
			var token = await Program.LoginAsync();
			// the old device's backup, encrypted with the settings key the devices share with the program
			Gone.State.SettingsKey = Spare.State.SettingsKey = Convert.ToHexString(Program.App.Services.GetRequiredService<ICryptoService>().GetDecryptedKey(EncryptionTarget.Customer));
			File.WriteAllBytes(BackupFile, Gone.GetSettings());
			foreach (var device in All)
			{
				// Each device must be answered with 201 Created; otherwise the response body is
				// the failure message.
				var added = await Program.Client.PostAsJsonAsync("api/device", new { address = device.Options.Address, password = "Password" });
				Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
			}
			// the first poll after the MACs are read may still count a device as offline
			for (var i = 0; i < 300 && All.Any(d => Device(d)?.Mac1 == null); i++)
				await Task.Delay(100);
			// Four seconds covers more than one 3-second poll cycle before checking the online
			// state.
			await Task.Delay(TimeSpan.FromSeconds(4));
			await WaitState(OperatingState.Online, All);
			Hub = new HubConnectionBuilder()
				.WithUrl(Program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(token))
				.Build();
			// Pushes are stored by actionId for RunAsync to pick up; a later push for the same id
			// replaces the earlier one.
			Hub.On<JsonElement>("OnUserActionResponse", dto =>
			{
				var response = JObject.Parse(dto.GetRawText());
				Responses[Guid.Parse(response["actionId"]!.ToString())] = response;
			});
			await Hub.StartAsync();
		}

		public Device Device(DeviceStandIn standIn) => Program.App.Services.GetRequiredService<IDeviceService>().Get(standIn.State.Serial);

		/// <summary>
		/// Waits until the program has the devices online in the operating state
		/// </summary>
		public async Task WaitState(OperatingState state, params DeviceStandIn[] devices)
		{
			bool Reached(DeviceStandIn d) => Device(d) is { } dev && dev.CurrentStates.ConnectionState == ConnectionState.Online && dev.CurrentStates.OperatingState == state;
			// Polls for up to 30 s, then asserts each device so a failure names its serial and
			// states.
			for (var i = 0; i < 300 && !devices.All(Reached); i++)
				await Task.Delay(100);
			Assert.All(devices, d => Assert.True(Reached(d), $"{d.State.Serial}: {Device(d).CurrentStates.ConnectionState}/{Device(d).CurrentStates.OperatingState}"));
		}

		public async Task DisposeAsync()
		{
			await Hub.DisposeAsync();
			await Program.DisposeAsync();
			await _licenceServer.DisposeAsync();
			foreach (var device in All)
				await device.DisposeAsync();
			Directory.Delete(_settingsPath, true);
		}
	}

	/// <summary>
	/// Runs the action as the web-app does; returns the HTTP status and answer, and the response pushed to the hub connection
	/// </summary>
	private async Task<(HttpStatusCode Status, string Body, JObject Pushed)> RunAsync(string action, object payload)
	{
		var actionId = Guid.NewGuid();
		using var request = new HttpRequestMessage(HttpMethod.Post, $"api/deviceaction/{action}") { Content = JsonContent.Create(payload) };
		// The connection id tells the program which hub connection gets the push, and the action
		// id matches it up.
		request.Headers.Add("connection-id", _s.Hub.ConnectionId);
		request.Headers.Add("action-id", actionId.ToString());
		var response = await _s.Program.Client.SendAsync(request);
		var body = await response.Content.ReadAsStringAsync();
		JObject pushed = null;
		// Waits up to 100 × 50 ms = 5 s; Pushed stays null if no push arrived.
		for (var i = 0; i < 100 && !_s.Responses.TryGetValue(actionId, out pushed); i++)
			await Task.Delay(50);
		return (response.StatusCode, body, pushed);
	}

	private static string[] Ids(params DeviceStandIn[] devices) => devices.Select(d => d.State.Serial).ToArray();

	private async Task<JToken> GetAsync(string url) => JToken.Parse(await _s.Program.Client.GetStringAsync(url));

	private static void Succeeded((HttpStatusCode Status, string Body, JObject Pushed) run)
	{
		Assert.True(run.Status == HttpStatusCode.OK, run.Body);
		Assert.True((bool)run.Pushed["success"], run.Pushed.ToString());
	}

	private static void Refused((HttpStatusCode Status, string Body, JObject Pushed) run, ApiResponseCode code)
	{
		// A refused action answers 409 Conflict and pushes the reason as apiResponse.code.
		Assert.Equal(HttpStatusCode.Conflict, run.Status);
		Assert.False((bool)run.Pushed["success"]);
		Assert.Equal((int)code, (int)run.Pushed["apiResponse"]["code"]);
	}

	/// <summary>
	/// The single failed device response of an action that ran
	/// </summary>
	private static string Failed((HttpStatusCode Status, string Body, JObject Pushed) run)
	{
		Assert.True(run.Status == HttpStatusCode.OK, run.Body);
		Assert.False((bool)run.Pushed["success"], run.Pushed.ToString());
		// The body is an array of per-device results; exactly one must have failed, and its
		// message is returned.
		return (string)JArray.Parse(run.Body).Single(r => !(bool)r["success"])["responseMessage"];
	}

	[Fact]
	public async Task PowersDownAndWakesFromTheScreensaverButNotFromStandby()
	{
		DeviceStandIn[] all = [_s.CB, _s.VZ2, _s.VZ1];
		await _s.WaitState(OperatingState.Online, all);
		// Powering down the VZ units leaves them in Standby, while the CB later drops off the
		// network.
		Succeeded(await RunAsync("PowerDown", new { deviceIds = Ids(all) }));
		Assert.All(all, d => Assert.False(d.State.Power));

		// a VZ in standby is powered up again
		await _s.WaitState(OperatingState.Standby, _s.VZ2, _s.VZ1);
		Succeeded(await RunAsync("PowerUp", new { deviceIds = Ids(_s.VZ2, _s.VZ1) }));
		Assert.All(new[] { _s.VZ2, _s.VZ1 }, d => Assert.True(d.State.Power));

		// a CB powered off goes off the network and takes no power-up (the web-app wakes it by Wake-on-LAN)
		for (var i = 0; i < 300 && _s.Device(_s.CB).CurrentStates.ConnectionState != ConnectionState.Offline; i++)
			await Task.Delay(100);
		Refused(await RunAsync("PowerUp", new { deviceIds = Ids(_s.CB) }), ApiResponseCode.DeviceNotReachable);

		// switched on at the device (the CB back on the network), the CB with its screensaver on
		foreach (var device in all)
			device.State.Power = true;
		await _s.CB.StartAsync();
		_s.CB.State.Screensaver = (byte)CBScreensaverState.Screensaver;
		await _s.WaitState(OperatingState.Online, all);
		Succeeded(await RunAsync("PowerUp", new { deviceIds = Ids(all) }));
		// PowerUp on a CB in screensaver switches the screensaver off.
		Assert.Equal((byte)CBScreensaverState.Off, _s.CB.State.Screensaver);
	}

	/// <summary>
	/// A CB renamed restarts (the program takes it as restarting until it has gone off), so it has a device of its own
	/// </summary>
	[Fact]
	public async Task Renames()
	{
		await _s.WaitState(OperatingState.Online, _s.Named, _s.VZ2, _s.VZ1);
		Succeeded(await RunAsync("RenameDevice", new { deviceIds = Ids(_s.Named, _s.VZ2, _s.VZ1), newName = "Room 9" }));
		Assert.All(new[] { _s.Named, _s.VZ2, _s.VZ1 }, d => Assert.Equal("Room 9", d.State.Name));
		// Without newName the action runs but reports a failure for the device.
		Assert.NotNull(Failed(await RunAsync("RenameDevice", new { deviceIds = Ids(_s.VZ2) })));
	}

	[Fact]
	public async Task RebootsAndWaitsUntilTheDeviceIsBackWhileOtherActionsOnItAreRefused()
	{
		await _s.WaitState(OperatingState.Online, _s.Rebooting);
		// Not awaited, so the rename below is tried while the reboot is still in progress.
		var reboot = RunAsync("Reboot", new { deviceIds = Ids(_s.Rebooting) });
		for (var i = 0; i < 100 && !_s.Rebooting.Received.Any(c => c.Command == (ushort)Cmd.CB_SystemReboot); i++)
			await Task.Delay(50);
		Refused(await RunAsync("RenameDevice", new { deviceIds = Ids(_s.Rebooting), newName = "x" }), ApiResponseCode.DevicesBusy);
		// The reboot completes only once the device is back after its 2-second reboot.
		Succeeded(await reboot);
		Assert.Contains(_s.Rebooting.State.Log, l => l.EndsWith(" reboot"));
		Assert.True(_s.Rebooting.Online);
	}

	[Fact]
	public async Task RefusesAnOfflineDeviceAndWakesItOverLan()
	{
		await _s.WaitState(OperatingState.Online, _s.Gone);
		await _s.Gone.StopAsync();
		for (var i = 0; i < 300 && _s.Device(_s.Gone).CurrentStates.ConnectionState != ConnectionState.Offline; i++)
			await Task.Delay(100);
		Refused(await RunAsync("PowerDown", new { deviceIds = Ids(_s.Gone) }), ApiResponseCode.DeviceNotReachable);

		// the magic packet reaches the configured address; the device starts on it
		using var wol = new UdpClient(new IPEndPoint(IPAddress.Loopback, Setup.WolPort));
		var wake = RunAsync("WakeOnLan", new { deviceIds = Ids(_s.Gone), waitForOnline = true });
		var received = new List<string>();
		// Three packets are expected, one per MAC, each awaited for up to 20 s.
		for (var i = 0; i < 3; i++)
			received.Add(Convert.ToHexString((await wol.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(20))).Buffer));
		var macs = new[] { _s.Gone.State.Mac, _s.Gone.State.Mac2, _s.Gone.State.MacWlan };
		// Each magic packet is six 0xFF bytes then the MAC 16 times; e.g. MAC 00:11:22:33:44:55
		// gives "FFFFFFFFFFFF" followed by "001122334455" 16 times, 102 bytes. The lists are
		// sorted because send order is not checked.
		Assert.Equal(macs.Select(m => "FFFFFFFFFFFF" + string.Concat(Enumerable.Repeat(m.Replace(":", ""), 16))).Order(), received.Order());
		// the device starts later than the communication timeout (5 s)
		await Task.Delay(TimeSpan.FromSeconds(7));
		await _s.Gone.StartAsync();
		// With waitForOnline the action completes only once the restarted device is back online.
		Succeeded(await wake);
	}

	[Fact]
	public async Task SetsTheWlanRegionFromTheCountry()
	{
		await _s.WaitState(OperatingState.Online, _s.Spare);
		Succeeded(await RunAsync("SetRegionSelection", new { deviceIds = Ids(_s.Spare), countryCode = "us" }));
		// Country "us" maps to the FCC region and country US on the device.
		Assert.Equal(((byte)CBReqionSelection.FCC, (byte)CBCountrySelection.US), (_s.Spare.State.Region, _s.Spare.State.Country));
		// An unknown code runs but fails with the message naming the code.
		Assert.Equal("Unknown countrycode XX", Failed(await RunAsync("SetRegionSelection", new { deviceIds = Ids(_s.Spare), countryCode = "XX" })));
	}

	[Fact]
	public async Task WritesFeaturePackAndSupportKeysToACB()
	{
		await _s.WaitState(OperatingState.Online, _s.Spare);
		// This action takes an array of requests, each with its own device ids and keys.
		Succeeded(await RunAsync("TransferFeaturePackKey", new[] { new { deviceIds = Ids(_s.Spare), featurePackKey = "FP-1234", warrantyPackKey = "SY-2030" } }));
		Assert.Equal(["FP-1234"], _s.Spare.State.FeaturePackKeys);
		Assert.Equal(["SY-2030"], _s.Spare.State.SupportKeys);
		// A VZ2 does not take feature pack keys and fails with that message.
		Assert.Equal("Unsupported devicetype", Failed(await RunAsync("TransferFeaturePackKey", new[] { new { deviceIds = Ids(_s.VZ2), featurePackKey = "FP-1234", warrantyPackKey = "SY-2030" } })));
	}

	[Fact]
	public async Task AddsTagsSetsTheTenantAndTriggersATaskOnThem()
	{
		await _s.WaitState(OperatingState.Online, _s.Moved, _s.Named);
		// a new tag name given to two devices at once: one tag, both devices carry it
		Succeeded(await RunAsync("AddTags", new { deviceIds = Ids(_s.Moved, _s.Named), addedTags = new[] { new { name = "Hall" } } }));
		var tag = (await GetAsync($"api/device/{_s.Moved.State.Serial}"))["tags"].Single();
		Assert.Equal("Hall", (string)tag["name"]);
		// Both devices carry the same tag id, so only one tag was created.
		Assert.Equal((int)tag["id"], (int)(await GetAsync($"api/device/{_s.Named.State.Serial}"))["tags"].Single()["id"]);
		// from the unassigned devices to the tenant Default
		const int tenantId = 1;
		// Before SetTenant the device belongs to another tenant.
		Assert.NotEqual(tenantId, (int)(await GetAsync($"api/device/{_s.Moved.State.Serial}"))["tenantId"]);
		Succeeded(await RunAsync("SetTenant", new { deviceIds = Ids(_s.Moved), tenantId }));

		// a power-down task of that tenant and tag, triggered by hand, reaches the device
		var task = await _s.Program.Client.PostAsJsonAsync("api/scheduledtask", new
		{
			action = TaskAction.PowerDown, interval = TaskInterval.Once, executionDate = new DateTime(2099, 1, 1), tenantId, tags = new[] { new { id = (int)tag["id"] } }
		});
		Assert.True(task.StatusCode == HttpStatusCode.Created, await task.Content.ReadAsStringAsync());
		Succeeded(await RunAsync("TriggerTask", new { taskId = (int)JObject.Parse(await task.Content.ReadAsStringAsync())["id"] }));
		Assert.Equal(tenantId, (int)(await GetAsync($"api/device/{_s.Moved.State.Serial}"))["tenantId"]);
		// The task took effect on Moved through its tenant and tag.
		Assert.False(_s.Moved.State.Power);
	}

	[Fact]
	public async Task ReplacesADeviceWithTheBackupOfTheOldOne()
	{
		await _s.WaitState(OperatingState.Online, _s.Spare);
		// the old device belongs to the tenant Default and carries no tag
		Succeeded(await RunAsync("SetTenant", new { deviceIds = Ids(_s.Gone), tenantId = 1 }));
		Succeeded(await RunAsync("ReplaceDevice", new { deviceIds = Ids(_s.Spare), deviceIdSource = _s.Gone.State.Serial, deviceIdTarget = _s.Spare.State.Serial, featurePackKey = "FP-OLD" }));
		Assert.Equal(1, (int)(await GetAsync($"api/device/{_s.Spare.State.Serial}"))["tenantId"]);
		Assert.Contains("FP-OLD", _s.Spare.State.FeaturePackKeys);
		// Spare now holds exactly the settings taken from Gone's backup file.
		Assert.Equal(_s.Gone.GetSettings(), _s.Spare.State.Settings);
		// Spare must be online again before the next action is run against it.
		await _s.WaitState(OperatingState.Online, _s.Spare);
		// A source serial the program does not know fails with "Devices not found".
		Assert.Equal("Devices not found", Failed(await RunAsync("ReplaceDevice", new { deviceIds = Ids(_s.Spare), deviceIdSource = "404", deviceIdTarget = _s.Spare.State.Serial, featurePackKey = "FP-OLD" })));
	}

	[Fact]
	public async Task AReplacementRequestIsRefusedByTheLicenceServer()
	{
		var run = await RunAsync("ReplaceDeviceRequest", new
		{
			deviceIds = Ids(_s.CB), serialNumberSource = _s.Gone.State.Serial, serialNumberTarget = _s.CB.State.Serial, errorDescription = "No picture\nafter update",
			contactFirstName = "Ann", contactLastName = "Lee", contactEmail = "ann@test.local", contactPhone = "1", company = "Test", country = "DE", redirectOrigin = "http://127.0.0.1"
		});
		// The licence server answers 403, which the program reports as a mail that could not be
		// sent.
		Assert.Equal("Email could not be sent", Failed(run));
		Assert.Contains("POST /api/devicereplacement 403", _s.LicenceRequests);
	}

	[Fact]
	public async Task GrantsRegisteredDevicesInBulk()
	{
		// A registration starts with Undefined permission and is then changed by the bulk action.
		var created = await _s.Program.Client.PostAsJsonAsync("api/deviceregistration", new { macAddress = "00:0B:5D:AA:BB:CC", serialNumber = "1799999", tenantId = 1, accessPermission = DeviceAccessPermission.Undefined, tags = Array.Empty<object>() });
		Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
		var id = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["id"];
		// An empty deviceIds list is accepted when registration ids are given.
		Succeeded(await RunAsync("BulkRegistration", new { deviceIds = Array.Empty<string>(), accessPermission = DeviceAccessPermission.Denied, registrationIds = new[] { id } }));
		Assert.Equal((int)DeviceAccessPermission.Denied, (int)(await GetAsync($"api/deviceregistration/{id}"))["accessPermission"]);
		// without device ids it is refused and changes nothing
		Assert.False((bool)(await RunAsync("BulkRegistration", new { accessPermission = DeviceAccessPermission.Granted, registrationIds = new[] { id } })).Pushed["success"]);
		Assert.Equal((int)DeviceAccessPermission.Denied, (int)(await GetAsync($"api/deviceregistration/{id}"))["accessPermission"]);
	}
}
