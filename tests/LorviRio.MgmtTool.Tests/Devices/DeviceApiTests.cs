/*
 * Exercises the device HTTP API end to end. A shared fixture starts a CB DeviceStandIn with a VZ1
 * attached and a VZ2. It then starts a program with discovery by address only, the management hub
 * off and one OAuth client, and adds both devices through POST api/device. Tests add, list, fetch,
 * export, update, delete and try logins over the logged-in client. They also have a device call
 * home, use a client-credentials token on the public info endpoints, and feed discovery replies
 * straight to IDeviceFactory. Devices that tests start go into the fixture's list, so they are
 * disposed with it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Devices;

/// <summary>
/// The device endpoints (api/device), calling home and the public API over HTTP, against device stand-ins the program added by address
/// </summary>
[Collection(ProgramCollection.Name)]
public class DeviceApiTests : IClassFixture<DeviceApiTests.Devices>
{
	private readonly Devices _devices;
	private readonly HttpClient _client;

	/// <summary>
	/// The fixture's client, logged in during InitializeAsync, is shared by every test.
	/// </summary>
	public DeviceApiTests(Devices devices) => (_devices, _client) = (devices, devices.Program.Client);

	/// <summary>
	/// The started program (calling home accepted: management hub off) with a CB (and the VZ connected to it) and a VZ2 it added
	/// </summary>
	public class Devices : IAsyncLifetime
	{
		/// <summary>
		/// Static, so the ports are picked once and every device this fixture starts listens on
		/// them.
		/// </summary>
		private static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort();
		public TestProgram Program { get; private set; }
		public DeviceStandIn CB { get; private set; }
		public DeviceStandIn VZ2 { get; private set; }
		private readonly List<DeviceStandIn> _started = [];

		public async Task<DeviceStandIn> StartDeviceAsync(string address, DeviceFamily type = DeviceFamily.CB, string model = "CB1", string firmware = "1.60a")
		{
			var device = await DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = address, Type = type, Serial = "17000" + address.Split('.')[3], Model = model, Firmware = firmware, Port = WsPort, SecurePort = WssPort
			});
			// Recorded so DisposeAsync also stops the devices that tests start.
			_started.Add(device);
			return device;
		}

		public async Task InitializeAsync()
		{
			CB = await StartDeviceAsync("127.0.0.51");
			// The VZ1 is only constructed and handed to the CB as its connected VZ; it is not
			// started and not in _started, and the connected-endpoint test reads it through the
			// CB.
			CB.ConnectedVZ = new DeviceStandIn(new DeviceStandInOptions { Address = "127.0.0.53", Type = DeviceFamily.VZ1, Serial = "1700053", Model = "VZ-C6", Firmware = "1.20a" });
			VZ2 = await StartDeviceAsync("127.0.0.52", DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			Program = await TestProgram.StartAsync(new
			{
				// known devices are found again at their address (no broadcast): they come online
				DeviceManagement = new
				{
					DeviceDiscoveryEnabled = true, PollCycleSeconds = 3, DeviceDiscoveryOptions = new { Broadcast = false, Multicast = false },
					ManagementHub = new { Enabled = false }
				},
				RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort },
				OAuth = new { ClientCredentials = new[] { new { ClientId = "client", ClientSecret = "secret" } } }
			});
			await Program.LoginAsync();
			foreach (var device in new[] { CB, VZ2 })
				Assert.Equal(HttpStatusCode.Created, (await AddAsync(device.Options.Address, "Password")).StatusCode);
		}

		public Task<HttpResponseMessage> AddAsync(string address, string password) =>
			Program.Client.PostAsJsonAsync("api/device", new { address, password });

		public async Task DisposeAsync()
		{
			await Program.DisposeAsync();
			foreach (var device in _started)
				await device.DisposeAsync();
		}
	}

	/// <summary>
	/// GetStringAsync throws on a non-success status, so tests that expect an error call the client
	/// directly.
	/// </summary>
	private async Task<JToken> GetAsync(string url) => JToken.Parse(await _client.GetStringAsync(url));

	private async Task<string[]> SerialsAsync() => (await GetAsync("api/device/list")).Select(d => (string)d["serialNumber"]).ToArray();

	private static async Task WaitUntilAsync(Func<Task<bool>> condition)
	{
		// Up to 100 polls, 200 ms apart (about 20 seconds), then a final assert.
		for (var i = 0; i < 100 && !await condition(); i++)
			await Task.Delay(200);
		Assert.True(await condition());
	}

	[Fact]
	public async Task AddsADeviceByAddressWithTheRightPasswordOnly()
	{
		// The wrong password is tried first, and the device must not be listed after it.
		await _devices.StartDeviceAsync("127.0.0.54");
		var wrong = await _devices.AddAsync("127.0.0.54", "wrong");
		Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
		Assert.DoesNotContain("1700054", await SerialsAsync());

		var added = await _devices.AddAsync("127.0.0.54", "Password");
		Assert.Equal(HttpStatusCode.Created, added.StatusCode);
		Assert.Equal("1700054", (string)JObject.Parse(await added.Content.ReadAsStringAsync())["serialNumber"]);
		Assert.Contains("1700054", await SerialsAsync());
		Assert.Equal(HttpStatusCode.BadRequest, (await _devices.AddAsync("127.0.0.54", "Password")).StatusCode); // already there
		Assert.Equal(HttpStatusCode.NotFound, (await _devices.AddAsync("127.0.0.59", "Password")).StatusCode); // nobody answers
	}

	[Fact]
	public async Task ListsGetsAndExportsDevices()
	{
		Assert.Contains("1700051", await SerialsAsync());
		var cb = await GetAsync("api/device/1700051");
		Assert.Equal(("127.0.0.51", "1.60a", true), ((string)cb["address"], (string)cb["fwVersion"], (bool)cb["isCB"]));
		// Bulk get takes repeated ids query parameters; the result is sorted, so its order does
		// not matter.
		Assert.Equal(["1700051", "1700052"], (await GetAsync("api/device/bulk?ids=1700051&ids=1700052")).Select(d => (string)d["serialNumber"]).Order());
		// the devices read back from the database keep their type
		Assert.Equal(HttpStatusCode.OK, (await _client.PostAsync("api/testing/cache/refresh", null)).StatusCode);
		Assert.True((bool)(await GetAsync("api/device/1700051"))["isCB"]);

		var export = await _client.GetAsync("api/device/export");
		Assert.Equal(HttpStatusCode.OK, export.StatusCode);
		// The export is split into non-empty lines, and some line must hold each device's serial
		// together with its address.
		var lines = (await export.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
		Assert.Contains(lines, l => l.Contains("1700051") && l.Contains("127.0.0.51"));
		Assert.Contains(lines, l => l.Contains("1700052") && l.Contains("127.0.0.52"));
	}

	[Fact]
	public async Task UpdatesTagsTenantAndDescriptionWhichRenamesTheDevice()
	{
		Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("api/tag", new { name = "Floor 5" })).StatusCode);
		var tag = (await GetAsync("api/tag/list")).Single(t => (string)t["name"] == "Floor 5");
		// Waits until the VZ2's connectionState is 1 before the update; the new description is
		// later checked on the device itself.
		await WaitUntilAsync(async () => (int)(await GetAsync("api/device/1700052"))["currentStates"]["connectionState"] == 1);
		var device = (JObject)await GetAsync("api/device/1700052");
		// The whole device object is sent back with only tags, tenant and description changed.
		device["tags"] = new JArray(tag);
		device["tenantId"] = 1;
		device["description"] = "Room 52";
		var response = await _client.PutAsync("api/device/1700052", new StringContent(device.ToString(), System.Text.Encoding.UTF8, "application/json"));
		Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

		device = (JObject)await GetAsync("api/device/1700052");
		Assert.Equal(("Room 52", 1, "Floor 5"), ((string)device["description"], (int)device["tenantId"], (string)device["tags"][0]["name"]));
		// The description became the name held by the VZ2, so the update reached the device.
		Assert.Equal("Room 52", _devices.VZ2.State.Name);
	}

	[Fact]
	public async Task DeletesOneAndManyDevices()
	{
		foreach (var address in new[] { "127.0.0.55", "127.0.0.56", "127.0.0.57" })
		{
			await _devices.StartDeviceAsync(address);
			Assert.Equal(HttpStatusCode.Created, (await _devices.AddAsync(address, "Password")).StatusCode);
		}
		Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync("api/device/1700055")).StatusCode);
		// Deleting the same serial again gives 404.
		Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync("api/device/1700055")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync("api/device/bulk?ids=1700056&ids=1700057")).StatusCode);
		Assert.Empty((await SerialsAsync()).Intersect(["1700055", "1700056", "1700057"]));
	}

	[Fact]
	public async Task TryLoginTellsWhetherThePasswordIsRight()
	{
		// Sends one credential for the CB and returns its deviceAccess value; the endpoint answers
		// 200 even for a wrong password.
		async Task<int> TryAsync(string password)
		{
			var response = await _client.PutAsJsonAsync("api/device/trylogin", new { adminCredentials = new[] { new { deviceId = "1700051", password } } });
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return (int)JArray.Parse(await response.Content.ReadAsStringAsync())[0]["deviceAccess"];
		}
		Assert.Equal(3, await TryAsync("Password")); // AccessPermittedResult.Granted
		Assert.Equal(2, await TryAsync("wrong")); // Denied
	}

	[Fact]
	public async Task ReadsTheVZConnectedToACB()
	{
		var vz = await GetAsync("api/device/1700051/connected");
		// Serial, address and firmware must match the CB's ConnectedVZ; an unknown serial gives
		// 404.
		Assert.Equal(("1700053", "127.0.0.53", "1.20a"), ((string)vz["serialNumber"], (string)vz["address"], (string)vz["fwVersion"]));
		Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("api/device/1234/connected")).StatusCode);
	}

	[Fact]
	public async Task DeviceCallingHomeIsFoundAtItsAddress()
	{
		var cb = await _devices.StartDeviceAsync("127.0.0.58");
		// The first call home registers the device with 201; the same device calling again gets
		// 200.
		var response = await cb.CallHomeAsync(_devices.Program.Url);
		Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
		var device = await GetAsync("api/device/1700058");
		Assert.Equal("127.0.0.58", (string)device["address"]);
		Assert.Equal(HttpStatusCode.OK, (await cb.CallHomeAsync(_devices.Program.Url)).StatusCode);
	}

	[Fact]
	public async Task PublicApiGivesDeviceInfosWithAClientCredentialsToken()
	{
		// A separate client without the fixture's login, carrying only the bearer token.
		using var client = new HttpClient { BaseAddress = new Uri(_devices.Program.Url) };
		var token = await client.PostAsJsonAsync("api/oauth/token", new { grant_type = "client_credentials", client_id = "client", client_secret = "secret" });
		client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"]);

		// Waits until the program has found the CB online before reading its info.
		await WaitUntilAsync(async () => (bool)JObject.Parse(await client.GetStringAsync("api/device/infos/1700051"))["isOnline"]);
		var info = JObject.Parse(await client.GetStringAsync("api/device/infos/1700051"));
		// Here serialNumber comes back as a number, unlike the string returned by api/device.
		Assert.Equal((1700051, "127.0.0.51", "Cynap", "1.60a"), ((long)info["serialNumber"], (string)info["ipAddress"], (string)info["deviceType"], (string)info["version"]));
		// Both the state spellings connected and Disconnected are accepted, while sideways gives
		// 400.
		var online = JArray.Parse(await client.GetStringAsync("api/device/infos?state=connected")).Select(d => (long)d["serialNumber"]).ToArray();
		Assert.Contains(1700051, online);
		Assert.DoesNotContain(1700051, JArray.Parse(await client.GetStringAsync("api/device/infos?state=Disconnected")).Select(d => (long)d["serialNumber"]));
		// A new client with no authorization header gets 401.
		Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient { BaseAddress = client.BaseAddress }.GetAsync("api/device/infos")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/device/infos/1234")).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/device/infos?state=sideways")).StatusCode);
	}

	[Fact]
	public void DiscoveryRepliesAreReadFieldByField()
	{
		var factory = _devices.Program.App.Services.GetRequiredService<IDeviceFactory>();
		// The reply is split on '&': serial, firmware and model come first, then fields read as
		// EthernetMode from ETH=3, description, VZ connection, presentation mode and mirroring.
		// Address is the host of the second argument, without the port.
		var cb = factory.Create("?2_req_vz_list?1700091&1.60a&CB1&0&ETH=3&0&Room 91&1&1&0&1&0&LAN1=2130706523&LAN2=0&WLAN=2130706524", "127.0.0.91:50913");
		Assert.Equal(("1700091", "1.60a", "CB1", 3, "Room 91"), (cb.SerialNumber, cb.FWVersion, cb.DeviceType.Type, cb.EthernetMode, cb.Description));
		Assert.Equal((1, 1, true), (cb.VZConnected, cb.PresentationMode, cb.MirroringOn));
		Assert.Equal(("127.0.0.91", "127.0.0.91", null, "127.0.0.92"), (cb.Address, cb.IpLan1, cb.IpLan2, cb.IpWlan));

		// calling home sends it url-encoded; a video bar has no VZ connected; an unknown model gets the fallback type
		var called = factory.Create("?2_req_vz_list?1700092%261.20a%26CVB%260%26ETH%3D1%260%26Bar%2092%261%260", "127.0.0.92");
		Assert.Equal(("1700092", "CVB", 1, "Bar 92", 0), (called.SerialNumber, called.DeviceType.Type, called.EthernetMode, called.Description, called.VZConnected));
		// The unknown model XYZ gets the fallback type UNKNOWN.
		Assert.Equal("UNKNOWN", factory.Create("?2_req_vz_list?1700093&1.0&XYZ&0&ETH=0&0&x", "127.0.0.93").DeviceType.Type);
		// A reply that ends before the description field gives null instead of a device.
		Assert.Null(factory.Create("?2_req_vz_list?1700094&1.0&CB1&0&ETH=0&0", "127.0.0.94"));
	}
}
