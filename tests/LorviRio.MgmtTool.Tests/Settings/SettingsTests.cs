using System.Net;
using System.Net.Http.Json;
using System.Text;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Settings;

/// <summary>
/// Settings backups, restore and templates as the web-app runs them (api/settings, api/deviceaction) against two CB, two
/// VZ2 (PF5) and a VZ1 (PF1) stand-in the program added by address and finds by discovery
/// </summary>
[Collection(ProgramCollection.Name)]
public class SettingsTests(SettingsTests.Setup s) : IClassFixture<SettingsTests.Setup>
{
	/// <summary>
	/// Path of the settings XML inside a settings archive; Value reads it from a device and
	/// TemplatesTakeTheSelectedSettingsOnly reads it from a template.
	/// </summary>
	private const string Xml = "data/settings/settings.xml";
	private HttpClient Client => s.Program.Client;

	public class Setup : IAsyncLifetime
	{
		/// <summary>
		/// Static so the ports are picked once; every device and the program's RallaRenCommunicator
		/// settings use the same numbers, and the devices differ only by address.
		/// </summary>
		private static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort(), VZPort = TestProgram.FreePort();
		public TestProgram Program { get; private set; }
		public DeviceStandIn CB, CB2, VZ, VZ2, VZ1;
		/// <summary>
		/// Fixed order for handing out keys, adding and disposing.
		/// </summary>
		private DeviceStandIn[] All => [CB, CB2, VZ, VZ2, VZ1];

		private static Task<DeviceStandIn> StartDeviceAsync(int n, DeviceFamily type, string model, string firmware) =>
			DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = $"127.0.0.{n}", Type = type, Serial = $"1700{n}", Model = model, Firmware = firmware,
				Port = WsPort, SecurePort = WssPort, VZPort = VZPort, RebootSeconds = 2
			});

		public async Task InitializeAsync()
		{
			CB = await StartDeviceAsync(121, DeviceFamily.CB, "CB1", "1.60a");
			CB2 = await StartDeviceAsync(122, DeviceFamily.CB, "CB1", "1.60a");
			VZ = await StartDeviceAsync(123, DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			VZ2 = await StartDeviceAsync(124, DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			VZ1 = await StartDeviceAsync(125, DeviceFamily.VZ1, "VZ-C6", "1.50a");
			// Discovery is direct only and polls every 3 s; MaxBackupFileCount = 2 is the limit
			// BacksUpSettingsAndKeepsMaxBackupFileCount checks.
			Program = await TestProgram.StartAsync(new
			{
				RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort, VZPort },
				DeviceManagement = new
				{
					DeviceDiscoveryEnabled = true, PollCycleSeconds = 3, DiscoveryTimeout = 1000, StatusConnectedThreshold = 8,
					DeviceDiscoveryOptions = new { Broadcast = false, Multicast = false, Direct = true }
				},
				DataRetention = new { MaxBackupFileCount = 2 }
			});
			await Program.LoginAsync();
			// the devices share the program's settings key (EncryptionTarget.Customer)
			var key = Convert.ToHexString(Program.App.Services.GetRequiredService<ICryptoService>().GetDecryptedKey(EncryptionTarget.Customer));
			foreach (var device in All)
			{
				// Each device gets the key before the program adds it.
				device.State.SettingsKey = key;
				var added = await Program.Client.PostAsJsonAsync("api/device", new { address = device.Options.Address, password = "Password" });
				Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
			}
		}

		/// <summary>
		/// Polls up to 300 times at 100 ms, about 30 s, then asserts each device with its serial as
		/// the message, so a timeout names the device that is not ready.
		/// </summary>
		public async Task WaitOnline(params DeviceStandIn[] devices)
		{
			var service = Program.App.Services.GetRequiredService<IDeviceService>();
			// Both states must match; a null CurrentStates fails the pattern.
			bool Ready(DeviceStandIn d) => service.Get(d.State.Serial).CurrentStates is { ConnectionState: ConnectionState.Online, OperatingState: OperatingState.Idle };
			for (var i = 0; i < 300 && !devices.All(Ready); i++)
				await Task.Delay(100);
			Assert.All(devices, d => Assert.True(Ready(d), d.State.Serial));
		}

		public async Task DisposeAsync()
		{
			await Program.DisposeAsync();
			foreach (var device in All)
				await device.DisposeAsync();
		}
	}

	private static string Id(DeviceStandIn device) => device.State.Serial;

	private async Task Run(string action, object payload, params DeviceStandIn[] devices)
	{
		// Null lets the loop make its first pass; it repeats at most 5 times while the answer is
		// 409.
		HttpResponseMessage response = null;
		// a poll may take a device offline or busy for a moment (409, nothing run): waited for and sent again
		for (var i = 0; i < 5 && response?.StatusCode is null or HttpStatusCode.Conflict; i++)
		{
			await s.WaitOnline(devices);
			// Serialised with Newtonsoft so a JToken in the payload, such as the backup entry
			// RestoreSettings takes, is written as its own JSON.
			var json = new StringContent(JObject.FromObject(payload).ToString(), Encoding.UTF8, "application/json");
			response = await Client.PostAsync("api/deviceaction/" + action, json);
		}
		var text = await response.Content.ReadAsStringAsync();
		// After the last try, any non-success status fails with the body as the message.
		Assert.True(response.IsSuccessStatusCode, text);
		// The body is an array of per-device results, and each one must report success.
		Assert.All(JArray.Parse(text), result => Assert.True((bool)result["success"], text));
	}

	private async Task<JArray> Get(string url) => JArray.Parse(await Client.GetStringAsync(url));

	/// <summary>
	/// An empty groups array is sent when none are given (vz1-create, vz1-apply). The id is looked
	/// up by name with Single, so a name used twice in the shared program fails here.
	/// </summary>
	private async Task<int> CreateTemplate(DeviceStandIn device, string name, params string[] groups)
	{
		await Run("CreateSettingsTemplate", new { deviceIds = new[] { Id(device) }, name, selectedSettings = groups }, device);
		return (int)(await Get("api/settings/templates")).Single(t => (string)t["name"] == name)["id"];
	}

	/// <summary>
	/// Null when the element is absent; SingleOrDefault throws if the name occurs twice.
	/// </summary>
	private static string Value(DeviceStandIn device, string key) =>
		System.Xml.Linq.XElement.Parse(device.ReadSettings()[Xml]).Descendants(key).SingleOrDefault()?.Value;

	[Fact]
	public async Task BacksUpSettingsAndKeepsMaxBackupFileCount()
	{
		// Three backups of CB and VZ against a limit of 2; no other test backs up these two, so
		// exactly two remain.
		for (var i = 0; i < 3; i++)
		{
			// The wait keeps the three backup names apart.
			if (i > 0)
				await Task.Delay(1100); // backups are named by the second
			await Run("BackupSettings", new { deviceIds = new[] { Id(s.CB), Id(s.VZ) } }, s.CB, s.VZ);
		}
		var backups = await Get($"api/settings/backups/{Id(s.CB)}");
		Assert.Equal(2, backups.Count);
		// The pruning also holds on disk: two .enc files in Settings/<serial>.
		Assert.Equal(2, Directory.GetFiles(Path.Combine(s.Program.DataPath, "Settings", Id(s.CB)), "*.enc").Length);
		// The settings do not change between the three runs, so the listed backup matches the
		// device's current bytes.
		Assert.Equal(s.CB.State.Settings, File.ReadAllBytes((string)backups[0]["path"]));
		Assert.Equal("1.52a", (string)(await Get($"api/settings/backups/{Id(s.VZ)}"))[0]["fwVersion"]);
	}

	[Fact]
	public async Task DeletesABackup()
	{
		await Run("BackupSettings", new { deviceIds = new[] { Id(s.CB2) } }, s.CB2);
		var backup = (await Get($"api/settings/backups/{Id(s.CB2)}")).First;
		// The "s" format carries the time to the second, the precision backups are named by.
		var created = ((DateTime)backup["created"]).ToString("s");
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/settings/backup?deviceId={Id(s.CB2)}&fwVersion=1.60a&created={created}")).StatusCode);
		Assert.DoesNotContain(await Get($"api/settings/backups/{Id(s.CB2)}"), b => (string)b["path"] == (string)backup["path"]);
		Assert.False(File.Exists((string)backup["path"]));
		// Deleting the same backup again gives 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await Client.DeleteAsync($"api/settings/backup?deviceId={Id(s.CB2)}&fwVersion=1.60a&created={created}")).StatusCode);
	}

	[Fact]
	public async Task RestoresABackupToTheDevice()
	{
		await Run("BackupSettings", new { deviceIds = new[] { Id(s.VZ2) } }, s.VZ2);
		var backup = (await Get($"api/settings/backups/{Id(s.VZ2)}")).First;
		var name = s.VZ2.State.Name;
		(s.VZ2.State.Name, s.VZ2.State.Settings) = ("Changed", []);
		Assert.Equal("Changed", Value(s.VZ2, "deviceName"));

		await Run("RestoreSettings", new { deviceIds = new[] { Id(s.VZ2) }, settingsFile = backup }, s.VZ2);
		// The device ends up holding the backup file's bytes, the old name returns, and a reboot
		// is logged.
		Assert.Equal(File.ReadAllBytes((string)backup["path"]), s.VZ2.State.Settings);
		Assert.Equal(name, Value(s.VZ2, "deviceName"));
		Assert.Contains(s.VZ2.State.Log, line => line.EndsWith("reboot"));
		// Puts the name back for the other tests on VZ2.
		s.VZ2.State.Name = name;
	}

	[Fact]
	public async Task CreatesATemplateFromADevice()
	{
		await CreateTemplate(s.CB, "cb-create", "Zoom", "General_StatusBar");
		await CreateTemplate(s.VZ, "vz-create", "general");
		await CreateTemplate(s.VZ1, "vz1-create");
		var templates = await Get("api/settings/templates");
		// The API's deviceType differs from the model the device was started with, e.g. VZ2-UHD is
		// listed as "VZ-2.UHD".
		Assert.Contains(templates, t => (string)t["name"] == "cb-create" && (string)t["deviceType"] == "CB1" && (string)t["fwVersion"] == "1.60a");
		Assert.Contains(templates, t => (string)t["name"] == "vz-create" && (string)t["deviceType"] == "VZ-2.UHD" && (string)t["fwVersion"] == "1.52a");
		Assert.Contains(templates, t => (string)t["name"] == "vz1-create" && (string)t["deviceType"] == "VZC6");
	}

	/// <summary>
	/// Only the selected groups go into a template, less the settings a PF4/PF5 device marks "ignore" (device specific)
	/// </summary>
	[Fact]
	public async Task TemplatesTakeTheSelectedSettingsOnly()
	{
		var cb = await CreateTemplate(s.CB, "cb-rules", "Zoom");
		var vz = await CreateTemplate(s.VZ, "vz-rules", "general", "lan1");
		using var scope = s.Program.CreateScope();
		var persistence = scope.ServiceProvider.GetRequiredService<ISettingsPersistenceService>();
		// Zoom on the CB yields exactly these two keys; Order makes the comparison independent of
		// storage order.
		Assert.Equal(["zoom_master_switch", "zoom_name"], persistence.GetSettingsPack(cb).Settings.Select(x => x.Setting.Key).Order());
		var xml = Encoding.UTF8.GetString(persistence.GetExtractedSettingsArchive(vz).Files.Single(f => f.Name == Xml).Content);
		// Only leaf elements are compared: the general and lan1 groups leave deviceName and
		// lan1Dhcp.
		Assert.Equal(["deviceName", "lan1Dhcp"], System.Xml.Linq.XElement.Parse(xml).Descendants().Where(e => !e.HasElements).Select(e => e.Name.LocalName).Order());
	}

	[Fact]
	public async Task ReadsTheSettingsGroupsOfDevicesAndTemplates()
	{
		var cbGroups = JObject.Parse(await Client.GetStringAsync($"api/settings/groups/{Id(s.CB)}"));
		Assert.Contains(cbGroups["childGroups"], g => (string)g["type"] == "Zoom");
		// A group with no settings on the device is not listed.
		Assert.DoesNotContain(cbGroups["childGroups"], g => (string)g["type"] == "Security"); // no settings of it on the device
		var vzGroups = JObject.Parse(await Client.GetStringAsync($"api/settings/groups/{Id(s.VZ)}"));
		Assert.Equal(["general", "audio", "network"], vzGroups["childGroups"].Select(g => (string)g["type"]));
		// Index 2 is network, whose first child is LAN 1.
		Assert.Equal("LAN 1", (string)vzGroups["childGroups"][2]["childGroups"][0]["translation"]);
		Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("api/settings/groups/404")).StatusCode);

		var id = await CreateTemplate(s.VZ, "vz-groups", "audio");
		var groups = JObject.Parse(await Client.GetStringAsync($"api/settings/template-groups/{id}"))["childGroups"];
		Assert.Equal(["audio"], groups.Where(g => (bool)g["selected"]).Select(g => (string)g["type"]));
		id = await CreateTemplate(s.CB, "cb-groups", "General_StatusBar");
		groups = JObject.Parse(await Client.GetStringAsync($"api/settings/template-groups/{id}"))["childGroups"];
		// General_StatusBar sits one level down, hence SelectMany over the child groups.
		Assert.Equal(["General_StatusBar"], groups.SelectMany(g => g["childGroups"]).Where(g => (bool)g["selected"]).Select(g => (string)g["type"]));
	}

	[Fact]
	public async Task ListsAndGetsTemplates()
	{
		var id = await CreateTemplate(s.CB, "cb-get", "Zoom");
		Assert.Contains(await Get("api/settings/templates"), t => (int)t["id"] == id);
		Assert.Equal("cb-get", (string)JObject.Parse(await Client.GetStringAsync($"api/settings/{id}"))["name"]);
		Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("api/settings/9999")).StatusCode);
	}

	[Fact]
	public async Task UpdatesATemplate()
	{
		var id = await CreateTemplate(s.CB, "cb-update", "Zoom");
		// deviceTypeId and fwVersion are sent with the new name; createdAt must survive the
		// update.
		Assert.Equal(HttpStatusCode.OK, (await Client.PutAsJsonAsync($"api/settings/{id}", new { id, name = "cb-updated", deviceTypeId = 23, fwVersion = "1.60a" })).StatusCode);
		var template = JObject.Parse(await Client.GetStringAsync($"api/settings/{id}"));
		Assert.Equal("cb-updated", (string)template["name"]);
		Assert.NotEqual(default, (DateTime)template["createdAt"]);
	}

	[Fact]
	public async Task DeletesATemplate()
	{
		var id = await CreateTemplate(s.CB, "cb-delete", "Zoom");
		// not while a scheduled task applies it
		var task = await Client.PostAsJsonAsync("api/scheduledtask", new { action = TaskAction.UploadSettingsTemplate, interval = TaskInterval.Once, executionDate = DateTime.UtcNow.AddYears(1), settingsTemplateId = id, tenantId = -1, tags = Array.Empty<object>() });
		Assert.Equal(HttpStatusCode.Created, task.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await Client.DeleteAsync($"api/settings/{id}")).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await Client.DeleteAsync($"api/settings/bulk?id={id}")).StatusCode);
		// The task is deleted through the Location header from its create response, which frees
		// the template.
		await Client.DeleteAsync(task.Headers.Location);
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/settings/{id}")).StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"api/settings/{id}")).StatusCode);
	}

	[Fact]
	public async Task DeletesTemplatesInBulk()
	{
		var ids = new[] { await CreateTemplate(s.CB, "cb-bulk1", "Zoom"), await CreateTemplate(s.VZ, "vz-bulk2", "audio") };
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/settings/bulk?id={ids[0]}&id={ids[1]}")).StatusCode);
		Assert.DoesNotContain(await Get("api/settings/templates"), t => ids.Contains((int)t["id"]));
	}

	[Fact]
	public async Task ExportsAndImportsATemplateAndRefusesOtherFiles()
	{
		var id = await CreateTemplate(s.VZ, "vz-export", "general");
		var export = await Client.GetAsync($"api/settings/export/{id}");
		// Export is a tar archive.
		Assert.Equal("application/x-tar", export.Content.Headers.ContentType.MediaType);
		var file = await export.Content.ReadAsByteArrayAsync();
		Task<HttpResponseMessage> Upload(byte[] content) =>
			Client.PostAsync("api/settings/upload", new MultipartFormDataContent { { new ByteArrayContent(content), "file", "template.tar" } });

		// Re-importing while the exported template still exists is refused because the name is
		// taken.
		Assert.Equal(HttpStatusCode.BadRequest, (await Upload(file)).StatusCode); // the name is taken
		await Client.DeleteAsync($"api/settings/{id}");
		var imported = JObject.Parse(await (await Upload(file)).Content.ReadAsStringAsync());
		// The import keeps the name, device type id and firmware of the export.
		Assert.Equal(("vz-export", 36, "1.52a"), ((string)imported["name"], (int)imported["deviceTypeId"], (string)imported["fwVersion"]));
		Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"api/settings/template-groups/{imported["id"]}")).StatusCode);

		Assert.Equal(HttpStatusCode.BadRequest, (await Upload(Encoding.UTF8.GetBytes("no template"))).StatusCode);
		// No template with a larger id than the import appeared, so the refused upload stored
		// nothing.
		Assert.DoesNotContain(await Get("api/settings/templates"), t => (int)t["id"] > (int)imported["id"]);
	}

	[Fact]
	public async Task ValidatesTemplatesForDevices()
	{
		var cb = await CreateTemplate(s.CB, "cb-validate", "Zoom");
		var vz = await CreateTemplate(s.VZ, "vz-validate", "general");
		// CB2 is offered the CB template but not the VZ one.
		var forCB = (await Get($"api/settings/device-templates?ids={Id(s.CB2)}")).Select(t => (int)t["id"]).ToList();
		Assert.Contains(cb, forCB);
		Assert.DoesNotContain(vz, forCB);
		// CB and VZ together have no common template, so the list is empty.
		Assert.Equal([], await Get($"api/settings/device-templates?ids={Id(s.CB)}&ids={Id(s.VZ)}"));
		// "cb-validate" exists, so the upper-case name is taken too; the check ignores case.
		Assert.False(await (await Client.PostAsJsonAsync("api/settings/templates/validate", new { name = "CB-VALIDATE" })).Content.ReadFromJsonAsync<bool>());
		Assert.True(await (await Client.PostAsJsonAsync("api/settings/templates/validate", new { name = "new name" })).Content.ReadFromJsonAsync<bool>());
	}

	[Fact]
	public async Task AppliesATemplateToDevices()
	{
		var cb = await CreateTemplate(s.CB, "cb-apply", "Zoom");
		var vz = await CreateTemplate(s.VZ, "vz-apply", "general", "lan1");
		// VZ1's settings are captured before the template is made and then overwritten, so the
		// apply must bring them back.
		var vz1Settings = s.VZ1.GetSettings();
		var vz1 = await CreateTemplate(s.VZ1, "vz1-apply");
		s.VZ1.State.Settings = Encoding.UTF8.GetBytes("description=changed\n");
		await Run("UploadSettingsTemplate", new { deviceIds = new[] { Id(s.CB2) }, settingsTemplateId = cb }, s.CB2);
		await Run("UploadSettingsTemplate", new { deviceIds = new[] { Id(s.VZ2) }, settingsTemplateId = vz }, s.VZ2);
		await Run("UploadSettingsTemplate", new { deviceIds = new[] { Id(s.VZ1) }, settingsTemplateId = vz1 }, s.VZ1);

		// zoom_name comes from CB through the Zoom group, while stream_input0_name, outside it,
		// keeps CB2's own name.
		Assert.Equal((s.CB.State.Name, s.CB2.State.Name), (Value(s.CB2, "zoom_name"), Value(s.CB2, "stream_input0_name")));
		// deviceName comes from VZ, while serialNumber stays VZ2's own.
		Assert.Equal((s.VZ.State.Name, s.VZ2.State.Serial), (Value(s.VZ2, "deviceName"), Value(s.VZ2, "serialNumber")));
		// the network group asks for a restore with rollback: the program's address follows the archive
		Assert.Equal((byte)1, s.VZ2.Received.Last(c => c.Command == (ushort)LorviRio.MgmtTool.Shared.RallaRen.Cmd.VZ2_WPC_SYSTEM_RESTORE).Param[0]);
		// The VZ1 template, made with no groups, returns the device's settings to the captured
		// bytes.
		Assert.Equal(vz1Settings, s.VZ1.State.Settings);
	}
}
