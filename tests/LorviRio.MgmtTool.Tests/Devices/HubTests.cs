/*
 * Starts a program with the management hub at /mgmt enabled and a one-second poll, plus a web UI
 * SignalR connection that records every device event. CallInAsync builds a device on its own
 * loopback address and ports, optionally registers it as granted through the REST API, and starts
 * it pointed at the hub with a given secret. Tests then wait for lines in the device's log, for
 * state read through api/device/{id} or for recorded UI events, and some call the program's
 * services directly. xUnit builds a new test class per test, while the fixture, its program and
 * its event list are shared by all tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Devices;

/// <summary>
/// Devices that call in to the management hub (/mgmt) of the started program: device stand-ins with a registration
/// (POST api/deviceregistration) and the hub's default secret, the web-ui's SignalR hub listening
/// </summary>
[Collection(ProgramCollection.Name)]
public class HubTests(HubTests.Hub hub) : IClassFixture<HubTests.Hub>
{
	/// <summary>
	/// A fresh one-minute token per test, passed to direct command calls so a stuck call ends
	/// instead of hanging the run.
	/// </summary>
	private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

	public class Hub : IAsyncLifetime
	{
		public TestProgram Program { get; private set; }
		public HubConnection Ui { get; private set; }
		public string Secret { get; private set; }
		public List<(string Method, JsonElement Data)> UiEvents { get; } = [];

		public async Task InitializeAsync()
		{
			// The enabled hub and a poll every second keep the waits short.
			Program = await TestProgram.StartAsync(new { DeviceManagement = new { PollCycleSeconds = 1, ManagementHub = new { Enabled = true } } });
			var token = await Program.LoginAsync();
			// the default secret of the hub, as the program derives it
			Secret = Encoding.UTF8.GetString(Program.App.Services.GetRequiredService<ICryptoService>().GetDecryptedKey(EncryptionTarget.MgmtHub));
			// Uses the login token as the access token for the UI's hub connection.
			Ui = new HubConnectionBuilder().WithUrl(Program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
			// Each handler records its method name with the raw JSON payload; the list is read
			// from test threads, so it is locked.
			foreach (var method in new[] { "OnDeviceDataUpdated", "OnDeviceStateUpdated", "OnDeviceRegistrationChanged" })
				Ui.On<JsonElement>(method, data => { lock (UiEvents) UiEvents.Add((method, data)); });
			await Ui.StartAsync();
		}

		/// <summary>
		/// A CB registered with its MAC (granted) that calls in with the given secret
		/// </summary>
		public async Task<DeviceStandIn> CallInAsync(int n, string secret, bool register = true)
		{
			// The serial is "1700" plus n, so n = 111 gives 1700111, and the address ends in n.
			// There is no secure port and no broadcast address, and the hub URL is the program URL
			// with http turned into ws.
			var device = new DeviceStandIn(new DeviceStandInOptions
			{
				Address = $"127.0.0.{n}", Serial = $"1700{n}", Port = TestProgram.FreePort(), SecurePort = 0, DiscoveryPort = TestProgram.FreePort(),
				BroadcastAddress = "", Hub = Program.Url.Replace("http", "ws") + "/mgmt", Secret = secret
			});
			// Registers the device's own MAC and serial for tenant -1 as Granted before the device
			// starts, so it is known when it first calls in.
			var registered = register ? await Program.Client.PostAsJsonAsync("api/deviceregistration",
				new { macAddress = device.State.Mac, serialNumber = device.State.Serial, tenantId = -1, accessPermission = DeviceAccessPermission.Granted }) : null;
			// Expects 201 Created when registering; without registration both sides are null.
			Assert.Equal(register ? HttpStatusCode.Created : null, registered?.StatusCode);
			await device.StartAsync();
			return device;
		}

		/// <summary>
		/// The device's state as the web-ui reads it (GET api/device/{id}), null while it is unknown
		/// </summary>
		public async Task<JToken> GetStatesAsync(DeviceStandIn device) =>
			(await Program.Client.GetStringAsync("api/device/" + device.State.Serial)) is { Length: > 0 } json ? JObject.Parse(json)["currentStates"] : null;

		public async Task DisposeAsync()
		{
			// The UI connection is closed before the program stops.
			await Ui.DisposeAsync();
			await Program.DisposeAsync();
		}
	}

	[Fact]
	public async Task RegisteredDeviceLogsInIsOnboardedAndTheUiIsTold()
	{
		// Each test uses its own n so serials and addresses do not clash in the shared program.
		await using var device = await hub.CallInAsync(111, hub.Secret);
		await WaitUntil(() => Logged(device, "hub login accepted"));
		// onboarded with what it reported over the hub, connected
		await WaitUntilOnline(device);
		var dto = JObject.Parse(await hub.Program.Client.GetStringAsync("api/device/" + device.State.Serial));
		// Firmware, address and the hub flag come from what the device reported over the hub.
		Assert.Equal(("1.60a", "127.0.0.111", true), (dto["fwVersion"].ToString(), dto["address"].ToString(), dto["isMgmtHubDevice"].Value<bool>()));
		await WaitUntil(() => UiEvent("OnDeviceStateUpdated", device, s => s.GetProperty("connectionState").GetInt32() == (int)ConnectionState.Online));
		Assert.True(UiEvent("OnDeviceDataUpdated", device, d => d.GetProperty("isMgmtHubDevice").GetBoolean()));
	}

	[Fact]
	public async Task UnknownDeviceWaitsForAccessAndIsOnboardedWhenGranted()
	{
		// Without a registration the login is still accepted, but the device only appears as a
		// registration with Unknown permission.
		await using var device = await hub.CallInAsync(115, hub.Secret, register: false);
		await WaitUntil(() => Logged(device, "hub login accepted"));
		JToken registration = null;
		await WaitUntil(async () => (registration = JArray.Parse(await hub.Program.Client.GetStringAsync("api/deviceregistration"))
			.FirstOrDefault(r => r["serialNumber"].ToString() == device.State.Serial)) != null);
		Assert.Equal((int)DeviceAccessPermission.Unknown, registration["accessPermission"].Value<int>());
		// the notifier tells the web-ui about it
		await WaitUntil(() => { lock (hub.UiEvents) return hub.UiEvents.Any(e => e.Method == "OnDeviceRegistrationChanged" && e.Data.GetProperty("displayNotification").GetBoolean()); });
		// While access is unknown the device is not onboarded, so no state is returned.
		Assert.Null(await hub.GetStatesAsync(device));

		registration["accessPermission"] = (int)DeviceAccessPermission.Granted;
		// The edited JToken is turned into a JsonElement so PutAsJsonAsync, which serialises with
		// System.Text.Json, sends the same JSON text.
		var granted = await hub.Program.Client.PutAsJsonAsync("api/deviceregistration/" + registration["id"], JsonDocument.Parse(registration.ToString()).RootElement);
		Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
		await WaitUntilOnline(device);
	}

	[Fact]
	public async Task DeviceWithAWrongSecretIsRefused()
	{
		await using var device = await hub.CallInAsync(112, "wrong");
		// With a wrong secret the login is refused and the device service never holds the device.
		await WaitUntil(() => Logged(device, "hub login refused"));
		Assert.False(Logged(device, "hub login accepted"));
		Assert.Null(hub.Program.App.Services.GetRequiredService<IDeviceService>().Get(device.State.Serial));
	}

	[Fact]
	public async Task StateIsReadAndSetThroughTheHub()
	{
		await using var device = await hub.CallInAsync(113, hub.Secret);
		await WaitUntilOnline(device);
		// Commands and IDeviceService come from the program's container, so the hub path is called
		// without going through the REST layer.
		var cmds = hub.Program.App.Services.GetRequiredService<Commands>();
		var dev = hub.Program.App.Services.GetRequiredService<IDeviceService>().Get(device.State.Serial);
		Assert.Equal(CBPower.On, (await cmds.GetCBPower(_ct, dev)).Value);
		// The last power command the device received carried the tagged header.
		Assert.True(device.Received.Last(c => c.Command == (ushort)Cmd.CB_Power).HasTaggedHeader);

		// The power-down goes through the REST API, and by the time it returns OK the device's
		// power flag is already off.
		var powerDown = await hub.Program.Client.PostAsJsonAsync("api/deviceaction/PowerDown", new { deviceIds = new[] { device.State.Serial } });
		Assert.Equal(HttpStatusCode.OK, powerDown.StatusCode);
		Assert.False(device.State.Power);
	}

	[Fact]
	public async Task PushUpdatesTheStateAndADisconnectedDeviceGoesOffline()
	{
		await using var device = await hub.CallInAsync(114, hub.Secret);
		await WaitUntilOnline(device);
		// switched off at the device: pushed, and the program takes a CB off without power saving as potentially offline
		device.State.Power = false;
		// Setting Power on the device makes it push the change, and the log line below shows that
		// push.
		await WaitUntil(async () => (await hub.GetStatesAsync(device))["operatingState"].Value<int>() == (int)OperatingState.PotentiallyOffline);
		Assert.True(Logged(device, "push 0xCB0C 00"));

		// Stopping the device closes its hub connection, after which it must read Offline both
		// through the API and in a UI event.
		await device.StopAsync();
		await WaitUntil(async () => (await hub.GetStatesAsync(device))["connectionState"].Value<int>() == (int)ConnectionState.Offline);
		await WaitUntil(() => UiEvent("OnDeviceStateUpdated", device, s => s.GetProperty("connectionState").GetInt32() == (int)ConnectionState.Offline));
	}

	[Fact]
	public async Task RebootedDeviceIsOnlineAndIdleOnceItCalledInAnew()
	{
		await using var device = await hub.CallInAsync(116, hub.Secret);
		await WaitUntilOnline(device);
		var reboot = await hub.Program.Client.PostAsJsonAsync("api/deviceaction/Reboot", new { deviceIds = new[] { device.State.Serial } });
		Assert.Equal(HttpStatusCode.OK, reboot.StatusCode);
		// The reboot command is already in the device's log when the action returns.
		Assert.True(Logged(device, " reboot"));
		// The pattern is var states only names the result; the wait needs Online and Idle
		// together.
		await WaitUntil(async () => (await hub.GetStatesAsync(device)) is var states
			&& (states["connectionState"].Value<int>(), states["operatingState"].Value<int>()) == ((int)ConnectionState.Online, (int)OperatingState.Idle));
		// called in anew (again, should the program have dropped a connection it got no reply on, as on a slow machine)
		lock (device.State.Log)
			Assert.True(device.State.Log.Count(l => l.Contains("hub login accepted")) >= 2, string.Join("\n", device.State.Log));
	}

	/// <summary>
	/// A null state (device unknown) compares unequal, so the wait goes on.
	/// </summary>
	private Task WaitUntilOnline(DeviceStandIn device) =>
		WaitUntil(async () => (await hub.GetStatesAsync(device))?["connectionState"].Value<int>() == (int)ConnectionState.Online);

	/// <summary>
	/// The device log is written on other threads, so reads lock it.
	/// </summary>
	private static bool Logged(DeviceStandIn device, string text)
	{
		lock (device.State.Log)
			return device.State.Log.Any(l => l.Contains(text));
	}

	/// <summary>
	/// Each event payload is an array of devices; an event matches when any entry has this device's
	/// serial as deviceId and satisfies the predicate.
	/// </summary>
	private bool UiEvent(string method, DeviceStandIn device, Func<JsonElement, bool> match)
	{
		lock (hub.UiEvents)
			return hub.UiEvents.Any(e => e.Method == method && e.Data.EnumerateArray().Any(d => d.GetProperty("deviceId").GetString() == device.State.Serial && match(d)));
	}

	/// <summary>
	/// Adapts a synchronous check to the async wait.
	/// </summary>
	private static Task WaitUntil(Func<bool> condition) => WaitUntil(() => Task.FromResult(condition()));

	/// <summary>
	/// At most 100 checks 100 ms apart, about 10 seconds, then a final assert.
	/// </summary>
	private static async Task WaitUntil(Func<Task<bool>> condition)
	{
		for (var i = 0; i < 100 && !await condition(); i++)
			await Task.Delay(100);
		Assert.True(await condition());
	}
}
