using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Firmware;

/// <summary>
/// Firmware files, device downloads, updates, device log files, the web-URL action and the program's update check,
/// through the started program, with device stand-ins and the FPMgmt stand-in as firmware and update-info server
/// </summary>
[Collection(ProgramCollection.Name)]
public class FirmwareTests : IClassFixture<FirmwareTests.Setup>
{
	/// <summary>
	/// This is the fixture shared by every test in the class.
	/// </summary>
	private readonly Setup _s;
	private HttpClient Client => _s.Program.Client;

	public FirmwareTests(Setup setup) => _s = setup;

	/// <summary>
	/// The program with four devices (CB for the push, CB for the download, VZ2, CB with a VZ1 behind it), the server offering a
	/// CB1 wgz (1.62a) and a cb1 raucb (1.63a) and an update info (9.9.0), and a web-app hub connection that keeps what was pushed
	/// </summary>
	public class Setup : IAsyncLifetime
	{
		public TestProgram Program { get; private set; }
		public DeviceStandIn CbPush { get; private set; }
		public DeviceStandIn CbDownload { get; private set; }
		public DeviceStandIn VZ2 { get; private set; }
		public DeviceStandIn CbWithVZ { get; private set; }
		public string ServerUrl { get; private set; }
		public string Root { get; } = Directory.CreateTempSubdirectory("lorvirio-fw-server").FullName;
		/// <summary>
		/// The program pushes arrays of states, and each element is queued on its own.
		/// </summary>
		public ConcurrentQueue<JObject> States { get; } = new();
		public ConcurrentQueue<JObject> WebUrls { get; } = new();
		public HubConnection Hub { get; private set; }
		private WebApplication _server;
		/// <summary>
		/// This holds a thumbprint only when EnsureCertificate created a certificate, so
		/// DisposeAsync removes nothing it did not add.
		/// </summary>
		private string _certificate;

		public async Task InitializeAsync()
		{
			ServerUrl = $"http://127.0.0.1:{TestProgram.FreePort()}";
			Directory.CreateDirectory(Path.Combine(Root, "fw"));
			// The wgz (1.62a) is listed in FirmwareVersions3.xml. The raucb (1.63a) is listed only
			// in firmware-info.json, together with its verity hash.
			File.WriteAllBytes(Path.Combine(Root, "fw", "CB1_V1.62a.wgz"), FirmwareFiles.Wgz(23, 1, "1.62a"));
			var (raucb, hash) = FirmwareFiles.Raucb("CB1", "V1.63a", "20240301120000");
			File.WriteAllBytes(Path.Combine(Root, "fw", "cb1_1.63a.raucb"), raucb);
			File.WriteAllText(Path.Combine(Root, "FirmwareVersions3.xml"), $"""
				<FirmwareVersions><BaseUrl>{ServerUrl}/fw/</BaseUrl>
				  <Firmware FWType="23" FWGroup="1" Version="1.62a" FileName="CB1_V1.62a.wgz"><DeviceType>CB1</DeviceType></Firmware>
				</FirmwareVersions>
				""");
			// The $$ raw string keeps the JSON's single braces as literal text, and {{hash}} is
			// what gets interpolated.
			File.WriteAllText(Path.Combine(Root, "firmware-info.json"),
				$$"""[{"compatibles":["CB1"],"version":"V1.63a","build":"20240301120000","verityHash":"{{hash}}","downloadPath":"fw/cb1_1.63a.raucb"}]""");
			// Of the two versions, 9.9.0 is the newest; TellsTheAvailableProgramUpdate expects it,
			// with a URL under DownloadBaseUrl.
			File.WriteAllText(Path.Combine(Root, "UpdateInfo.xml"), $"""
				<UpdateInfo><DownloadPage>{ServerUrl}/download.html</DownloadPage><DownloadBaseUrl>{ServerUrl}/setup/</DownloadBaseUrl>
				  <General><Version nr="9.8.10"><Change>Older</Change></Version><Version nr="9.9.0"><Change>Firmware list</Change></Version></General>
				</UpdateInfo>
				""");
			_server = FpMgmtStandIn.Create(["--urls", ServerUrl, "--Root", Root, "--Logging:LogLevel:Default", "Warning"]);
			await _server.StartAsync();

			int wsPort = TestProgram.FreePort(), wssPort = TestProgram.FreePort(), discoveryPort = TestProgram.FreePort();
			Task<DeviceStandIn> Start(string address, DeviceFamily type, string serial, string model, string firmware) => DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = address, Type = type, Serial = serial, Model = model, Firmware = firmware,
				Port = wsPort, SecurePort = wssPort, DiscoveryPort = discoveryPort, RebootSeconds = 3
			});
			CbPush = await Start("127.0.0.171", DeviceFamily.CB, "1700171", "CB1", "1.60a");
			CbDownload = await Start("127.0.0.172", DeviceFamily.CB, "1700172", "CB1", "1.60a");
			VZ2 = await Start("127.0.0.173", DeviceFamily.VZ2, "1700173", "VZ2-UHD", "1.52a");
			CbWithVZ = await Start("127.0.0.174", DeviceFamily.CB, "1700174", "CB1", "1.60a");
			CbWithVZ.ConnectedVZ = new DeviceStandIn(new DeviceStandInOptions { Address = "127.0.0.175", Type = DeviceFamily.VZ1, Serial = "1700175", Model = "VZ-C6", Firmware = "1.20a", RebootSeconds = 3 });
			Program = await TestProgram.StartAsync(new
			{
				RallaRenCommunicator = new { CBWebSocketPort = wsPort, CBWebSocketSecurePort = wssPort },
				CommunicationOptions = new { DeviceDiscoveryPort = discoveryPort },
				DeviceManagement = new { DeviceDiscoveryEnabled = true, DeviceDiscoveryOptions = new { Broadcast = false, Multicast = false }, PollCycleSeconds = 6 },
				FeaturePack = new { ManagementServiceURL = ServerUrl },
				FirmwareManagement = new { ConfigXmlURL = ServerUrl + "/FirmwareVersions3.xml", AutoDownload = true },
				Maintenance = new { UpdateInfoURL = ServerUrl + "/UpdateInfo.xml", UpdateCheckFrequency = 1 }
			});
			// The token is kept for the hub connection below.
			var token = await Program.LoginAsync();
			foreach (var device in new[] { CbPush, CbDownload, VZ2, CbWithVZ })
			{
				var added = await Program.Client.PostAsJsonAsync("api/device", new { address = device.Options.Address, password = "Password" });
				// A device counts as added only on 201 Created; on failure the response body is
				// shown.
				Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
			}
			// This waits in a second loop so all four devices are added before any wait starts.
			foreach (var device in new[] { CbPush, CbDownload, VZ2, CbWithVZ })
				await WaitUntil(async () => IsOnline(await DeviceAsync(Program.Client, device)));
			Hub = new HubConnectionBuilder().WithUrl(Program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
			Hub.On<JsonElement>("OnDeviceStateUpdated", states => { foreach (var state in JArray.Parse(states.GetRawText())) States.Enqueue((JObject)state); });
			Hub.On<Guid?, JsonElement>("OnOpenWebUrl", (actionId, dto) => WebUrls.Enqueue(JObject.Parse(dto.GetRawText())));
			await Hub.StartAsync();
		}

		public async Task DisposeAsync()
		{
			// The null checks cover an InitializeAsync that failed partway.
			if (Hub != null)
				await Hub.DisposeAsync();
			if (Program != null)
				await Program.DisposeAsync();
			foreach (var device in new[] { CbPush, CbDownload, VZ2, CbWithVZ }.Where(d => d != null))
				await device.DisposeAsync();
			if (_server != null)
				await _server.DisposeAsync();
			Directory.Delete(Root, true);
			// A certificate is removed only if the one found now has the thumbprint recorded when
			// this fixture created it.
			if (_certificate != null && DevCertificate() is { } created && created.Thumbprint == _certificate)
			{
				using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadWrite);
				store.Remove(created);
			}
		}

		/// <summary>
		/// The HTTPS certificate the program serves with, which a device's raucb download needs, made as the setup makes it
		/// </summary>
		public void EnsureCertificate()
		{
			// An existing valid certificate is reused, and a FileNotFoundException counts as no
			// certificate.
			try { if (CertificateHelper.ValidateCertificate().IsValid) return; }
			catch (FileNotFoundException) { }
			CertificateHelper.EnsureDevCertificateExistence(new SimpleLogger(NullLogger.Instance), "127.0.0.1");
			_certificate = DevCertificate()?.Thumbprint;
		}

		private static X509Certificate2 DevCertificate()
		{
			using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			// This takes the first certificate in the current user's personal store that carries
			// that extension.
			return store.Certificates.FirstOrDefault(c => c.Extensions.Any(e => e.Oid?.Value == "1.3.6.1.4.1.311.84.1.1"));
		}
	}

	/// <summary>
	/// The device as the program lists it (api/device/list)
	/// </summary>
	private static async Task<JObject> DeviceAsync(HttpClient client, DeviceStandIn device) =>
		(JObject)JArray.Parse(await client.GetStringAsync("api/device/list")).Single(d => (string)d["serialNumber"] == device.State.Serial);

	/// <summary>
	/// The connection state may arrive as a number or a name, so both "0" and "Offline" count as
	/// offline.
	/// </summary>
	private static bool IsOnline(JObject device) => (string)device["currentStates"]["connectionState"] is not ("0" or "Offline");

	private async Task<JArray> ListAsync() => JArray.Parse(await Client.GetStringAsync("api/fw/list"));

	private async Task<HttpResponseMessage> UploadAsync(byte[] file, string fileName, int? fwGroup = null)
	{
		// The file goes in form field "File"; FWGroup is sent only when asked for.
		using var form = new MultipartFormDataContent { { new ByteArrayContent(file), "File", fileName } };
		if (fwGroup != null)
			form.Add(new StringContent(fwGroup.ToString()), "FWGroup");
		return await Client.PostAsync("api/fw/upload", form);
	}

	private async Task<string> DeviceIdAsync(DeviceStandIn device) => (string)(await DeviceAsync(Client, device))["deviceId"];

	/// <summary>
	/// The connection-id header names the hub connection the fixture listens on. The action-id
	/// header lets the caller pick the id it later uses to fetch results, as the log file test
	/// does.
	/// </summary>
	private async Task<JArray> RunActionAsync(string action, object payload, Guid? actionId = null)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, "api/deviceaction/" + action) { Content = JsonContent.Create(payload) };
		request.Headers.Add("connection-id", _s.Hub.ConnectionId);
		if (actionId != null)
			request.Headers.Add("action-id", actionId.ToString());
		var response = await Client.SendAsync(request);
		var body = await response.Content.ReadAsStringAsync();
		Assert.True(response.IsSuccessStatusCode, body);
		return JArray.Parse(body);
	}

	private static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 60)
	{
		// This polls every 250 ms until the deadline. The final assert evaluates the condition
		// once more, so a timeout fails the test instead of passing silently.
		for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(250))
			if (await condition())
				return;
		Assert.True(await condition());
	}

	[Fact]
	public async Task SyncsTheFirmwareListFromTheServer()
	{
		// The list is synced from the server in the background, so this waits until both server
		// versions appear.
		await WaitUntil(async () => (await ListAsync()).Select(f => (string)f["version"]).Intersect(["1.62a", "1.63a"]).Count() == 2);
		var files = await ListAsync();
		var wgz = files.Single(f => (string)f["version"] == "1.62a");
		Assert.Equal((23, false), ((int)wgz["fwType"], (bool)wgz["isRaucb"]));
		var raucb = files.Single(f => (string)f["version"] == "1.63a");
		Assert.True((bool)raucb["isRaucb"]);
		// The info file names only the compatible CB1, so the device types listed for the raucb
		// come from the program.
		Assert.Contains("Cynap", raucb["deviceTypes"].Select(t => (string)t));
	}

	[Fact]
	public async Task UploadsListsGetsAndDeletesFirmwareFiles()
	{
		var wgz = await UploadAsync(FirmwareFiles.Wgz(38, 0, "1.53a", deviceTypes: "VZ2-UHD"), "VZ2UHD_V1.53a.wgz");
		Assert.True(wgz.IsSuccessStatusCode, await wgz.Content.ReadAsStringAsync());
		Assert.Equal("1.53a", (string)JObject.Parse(await wgz.Content.ReadAsStringAsync())["version"]);
		// The compatible is given in lower case, the way a real bundle names it.
		var raucb = await UploadAsync(FirmwareFiles.Raucb("cb1", "1.64a").File, "cb1_1.64a.raucb");
		Assert.True(raucb.IsSuccessStatusCode, await raucb.Content.ReadAsStringAsync());
		// A .wgz name is not enough: text without the wgz header is refused.
		Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Encoding.UTF8.GetBytes("no firmware at all"), "notes.wgz")).StatusCode);
		// a file of another group than the one asked for is not stored; the same file stored before stays
		Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(FirmwareFiles.Wgz(38, 0, "1.55a", deviceTypes: "VZ2-UHD"), "VZ2UHD_V1.55a.wgz", fwGroup: 5)).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(FirmwareFiles.Wgz(38, 0, "1.53a", deviceTypes: "VZ2-UHD"), "VZ2UHD_V1.53a.wgz", fwGroup: 5)).StatusCode);

		var files = await ListAsync();
		Assert.DoesNotContain(files, f => (string)f["version"] == "1.55a");
		// The stored names are read from the list rather than taken from the upload names.
		var names = new[] { "1.53a", "1.64a" }.Select(v => (string)files.Single(f => (string)f["version"] == v)["fileName"]).ToArray();
		Assert.DoesNotContain(files, f => ((string)f["fileName"]).Contains("notes"));
		var got = JObject.Parse(await Client.GetStringAsync("api/fw/" + Uri.EscapeDataString(names[1])));
		Assert.Equal(("1.64a", true), ((string)got["version"], (bool)got["isRaucb"]));

		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync("api/fw/" + Uri.EscapeDataString(names[0]))).StatusCode);
		// A second delete of the same name finds nothing and answers 404.
		Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync("api/fw/" + Uri.EscapeDataString(names[0]))).StatusCode);
		// The re-upload stores 1.53a again, so the bulk delete, given repeated file parameters,
		// has both names to remove.
		var again = await UploadAsync(FirmwareFiles.Wgz(38, 0, "1.53a", deviceTypes: "VZ2-UHD"), "VZ2UHD_V1.53a.wgz");
		Assert.True(again.IsSuccessStatusCode);
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/fw/bulk?file={Uri.EscapeDataString(names[0])}&file={Uri.EscapeDataString(names[1])}")).StatusCode);
		Assert.DoesNotContain(await ListAsync(), f => names.Contains((string)f["fileName"]));
	}

	[Fact]
	public async Task DevicesDownloadFilesWithAndWithoutRange()
	{
		var wgz = FirmwareFiles.Wgz(23, 1, "1.57a");
		var raucb = FirmwareFiles.Raucb("cb1", "1.58a").File;
		Assert.True((await UploadAsync(wgz, "CB1_V1.57a.wgz")).IsSuccessStatusCode);
		Assert.True((await UploadAsync(raucb, "cb1_1.58a.raucb")).IsSuccessStatusCode);

		// This client sends no login token, as a device fetching firmware would.
		using var device = new HttpClient { BaseAddress = new Uri(_s.Program.Url) };
		Assert.Equal(wgz, await device.GetByteArrayAsync("api/fw/download/23/1.57a.wgz"));
		// The raucb was uploaded with the compatible "cb1" and is found under "CB1", and the
		// program expects a serialNumber with this request.
		Assert.Equal(raucb, await device.GetByteArrayAsync("api/fw/download/CB1/1.58a.raucb?serialNumber=1700099"));
		using var request = new HttpRequestMessage(HttpMethod.Get, "api/fw/download/CB1/1.58a.raucb?serialNumber=1700099");
		// The header range is inclusive, so 1000-1999 is 1000 bytes, matching the exclusive slice
		// 1000..2000.
		request.Headers.Range = new RangeHeaderValue(1000, 1999);
		var part = await device.SendAsync(request);
		Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
		Assert.Equal(raucb[1000..2000], await part.Content.ReadAsByteArrayAsync());
		// Without serialNumber the raucb request is refused with 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await device.GetAsync("api/fw/download/CB1/1.58a.raucb")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await device.GetAsync("api/fw/download/23/9.99a.wgz")).StatusCode);
	}

	/// <summary>
	/// Uploads the file, runs the update action on the device and checks its result, the progress pushed to the web app and
	/// the device at the new version after its reboot
	/// </summary>
	private async Task UpdatesAsync(DeviceStandIn device, byte[] file, string fileName, string version)
	{
		Assert.True((await UploadAsync(file, fileName)).IsSuccessStatusCode);
		var deviceId = await DeviceIdAsync(device);
		// Each entry of the payload array names devices and a target version, and the result array
		// holds one entry per entry here.
		var results = await RunActionAsync("UpdateFirmware", new[] { new { deviceIds = new[] { deviceId }, firmwareVersion = new { version } } });
		Assert.True((bool)results.Single()["success"], results.ToString());
		// At least one pushed state for this device must carry a progress above zero.
		Assert.Contains(_s.States, s => (string)s["deviceId"] == deviceId && (int?)(s["payload"] as JObject)?["progress"] > 0);
		Assert.Equal(version, device.State.FirmwareVersion);
		await WaitUntil(async () => await DeviceAsync(Client, device) is var listed && IsOnline(listed) && (string)listed["fwVersion"] == version);
	}

	[Fact]
	public Task UpdatesACBByPush() => UpdatesAsync(_s.CbPush, FirmwareFiles.Wgz(23, 1, "1.61a"), "CB1_V1.61a.wgz", "1.61a");

	[Fact]
	public Task UpdatesACBByDownload()
	{
		// A device fetches a raucb over HTTPS, so the program needs its certificate first.
		_s.EnsureCertificate();
		// The bundle says "V1.65a", and the program reports the version as "1.65a".
		return UpdatesAsync(_s.CbDownload, FirmwareFiles.Raucb("cb1", "V1.65a").File, "cb1_1.65a.raucb", "1.65a");
	}

	[Fact]
	public Task UpdatesAVZ2() => UpdatesAsync(_s.VZ2, FirmwareFiles.Wgz(38, 0, "1.54a", deviceTypes: "VZ2-UHD"), "VZ2UHD_V1.54a.wgz", "1.54a");

	[Fact]
	public async Task UpdatesAVZBehindACB()
	{
		Assert.True((await UploadAsync(FirmwareFiles.Wgz(19, 0, "1.21a", deviceTypes: "VZ-C6"), "VZC6_V1.21a.wgz")).IsSuccessStatusCode);
		var cbId = await DeviceIdAsync(_s.CbWithVZ);
		// The connected device is passed back unchanged as connectedDevice so the action knows
		// which device behind the CB to update.
		var vz = JsonDocument.Parse(await Client.GetStringAsync($"api/device/{cbId}/connected")).RootElement;
		var results = await RunActionAsync("UpdateFirmwareConnectedDevice", new[] { new { deviceIds = new[] { cbId }, firmwareVersion = new { version = "1.21a" }, connectedDevice = vz } });
		Assert.True((bool)results.Single()["success"], results.ToString());
		await WaitUntil(async () => await Client.GetAsync($"api/device/{cbId}/connected") is { IsSuccessStatusCode: true } connected
			&& (string)JObject.Parse(await connected.Content.ReadAsStringAsync())["fwVersion"] == "1.21a");
	}

	[Fact]
	public async Task GeneratesAndServesADeviceLogFile()
	{
		var actionId = Guid.NewGuid();
		// The action id is chosen here so the zip can be fetched under it afterwards.
		var results = await RunActionAsync("DownloadLogfile", new { deviceIds = new[] { await DeviceIdAsync(_s.VZ2), await DeviceIdAsync(_s.CbPush) } }, actionId);
		Assert.All(results, r => Assert.True((bool)r["success"], results.ToString()));

		var response = await Client.GetAsync($"api/device/logfile/{actionId}");
		Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
		using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
		foreach (var device in new[] { _s.VZ2, _s.CbPush })
		{
			// Each device has one entry, named by its serial plus ".log".
			using var reader = new StreamReader(zip.GetEntry(device.State.Serial + ".log")!.Open());
			var text = await reader.ReadToEndAsync();
			Assert.Contains($"serial {device.State.Serial}", text);
			Assert.Contains("login from", text);
		}
		// An action id the program never ran answers 400, not 404.
		Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync($"api/device/logfile/{Guid.NewGuid()}")).StatusCode);
	}

	[Fact]
	public async Task AnswersTheWebUrlAction()
	{
		var results = await RunActionAsync("GetWebUrl", new { deviceIds = new[] { await DeviceIdAsync(_s.CbPush) } });
		Assert.True((bool)results.Single()["success"], results.ToString());
		// The URL is pushed through the hub, not returned in the result, so this waits up to 10
		// seconds for https plus the CB's address.
		await WaitUntil(() => Task.FromResult(_s.WebUrls.Any(u => (string)u["url"] == "https://127.0.0.171")), 10);
	}

	[Fact]
	public async Task TellsTheAvailableProgramUpdate()
	{
		HttpResponseMessage response = null;
		// The update check runs in the background, so this polls until it answers OK and keeps
		// that response.
		await WaitUntil(async () => (response = await Client.GetAsync("api/update/getversion")).StatusCode == HttpStatusCode.OK);
		var info = JObject.Parse(await response.Content.ReadAsStringAsync());
		Assert.Equal("9.9.0", (string)info["version"]);
		// The program builds the URL from DownloadBaseUrl and a file name of its own.
		Assert.Equal(_s.ServerUrl + "/setup/vSolutionLinkPro_Linux.tar.gz", (string)info["url"]);
		// The changelog lists the newest version first, the reverse of the file's order.
		Assert.Equal(["9.9.0", "9.8.10"], info["changelog"].Select(c => (string)c["version"]));
	}
}
