using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Scheduling;

/// <summary>
/// Scheduled tasks through api/scheduledtask on the started program, run on CB stand-ins the program added (A tagged "a", B "b", C "c",
/// D with the VZ2 stand-in V "f");
/// execution reports as pushed to the web app (OnTaskExecuted)
/// </summary>
[Collection(ProgramCollection.Name)]
public class ScheduledTaskTests(ScheduledTaskTests.Fixture fixture) : IClassFixture<ScheduledTaskTests.Fixture>
{
	private const int Tenant = 1;
	private readonly TestProgram _program = fixture.Program;
	private HttpClient Client => _program.Client;

	public class Fixture : IAsyncLifetime
	{
		public TestProgram Program { get; private set; }
		public DeviceStandIn A { get; private set; }
		public DeviceStandIn B { get; private set; }
		public DeviceStandIn C { get; private set; }
		public DeviceStandIn D { get; private set; }
		public DeviceStandIn V { get; private set; }
		public Dictionary<string, int> Tags { get; } = [];
		/// <summary>
		/// Hub callbacks enqueue on other threads while the tests read, hence a concurrent queue;
		/// reports are never removed.
		/// </summary>
		public ConcurrentQueue<JObject> Reports { get; } = new();
		private HubConnection _hub;

		public async Task InitializeAsync()
		{
			int ws = TestProgram.FreePort(), wss = TestProgram.FreePort(), wol = TestProgram.FreePort();
			DeviceStandInOptions Options(string address, string serial) =>
				new() { Address = address, Serial = serial, Port = ws, SecurePort = wss, RebootSeconds = 2 };
			A = await DeviceStandIn.StartAsync(Options("127.0.0.131", "1300131"));
			B = await DeviceStandIn.StartAsync(Options("127.0.0.132", "1300132"));
			C = await DeviceStandIn.StartAsync(Options("127.0.0.133", "1300133"));
			var d = Options("127.0.0.136", "1300136");
			// Only D listens for Wake-on-LAN.
			d.WakeOnLanPort = wol;
			D = await DeviceStandIn.StartAsync(d);
			var v = Options("127.0.0.137", "1300137");
			(v.Type, v.Model, v.Firmware) = (DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
			V = await DeviceStandIn.StartAsync(v);
			Program = await TestProgram.StartAsync(new
			{
				DeviceManagement = new
				{
					PollCycleSeconds = 3, StatusConnectedThreshold = 15, DeviceDiscoveryOptions = new { Broadcast = false, Multicast = false },
					ManagementHub = new { Enabled = true }, WakeOnLanAddress = "127.255.255.255", WakeOnLanPort = wol
				},
				RallaRenCommunicator = new { CBWebSocketPort = ws, CBWebSocketSecurePort = wss }
			});
			var token = await Program.LoginAsync();
			// a, b and c each tag one device, d and e the onboarding test's call-ins, and f both D
			// and V.
			foreach (var tag in new[] { "a", "b", "c", "d", "e", "f" })
			{
				(await Program.Client.PostAsJsonAsync("api/tag", new { name = tag })).EnsureSuccessStatusCode();
				// The id is read back from the list by name.
				Tags[tag] = (int)JArray.Parse(await Program.Client.GetStringAsync("api/tag/list")).Single(t => (string)t["name"] == tag)["id"];
			}
			foreach (var (device, tag) in new[] { (A, "a"), (B, "b"), (C, "c"), (D, "f"), (V, "f") })
			{
				var added = await Program.Client.PostAsJsonAsync("api/device", new { address = device.Options.Address, password = "Password", tenantId = Tenant, tags = new[] { new { id = Tags[tag], name = tag } } });
				Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
			}
			// then discovery (direct only: the devices added) polls their states and keeps them online, as the settings file says once
			// changed; a task skips offline devices. (Switched on before, its poll may take a device the program is still adding.)
			var settings = Path.Combine(Program.DataPath, "appsettings.json");
			var json = JObject.Parse(File.ReadAllText(settings));
			json["DeviceManagement"]["DeviceDiscoveryEnabled"] = true;
			File.WriteAllText(settings, json.ToString());
			// With a 3 s poll cycle, 20 s allows several polls per device.
			await WaitUntil(() => new[] { A, B, C, D, V }.All(d => ConnectionOf(d) == ConnectionState.Online), TimeSpan.FromSeconds(20));
			_hub = new HubConnectionBuilder().WithUrl(Program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
			// Preview reports are pushed as well; WaitForReportAsync skips them.
			_hub.On<JsonElement>("OnTaskExecuted", report => Reports.Enqueue(JObject.Parse(report.GetRawText())));
			await _hub.StartAsync();
		}

		public async Task DisposeAsync()
		{
			// The hub is closed before the program stops.
			await _hub.DisposeAsync();
			await Program.DisposeAsync();
			await A.DisposeAsync();
			await B.DisposeAsync();
			await C.DisposeAsync();
			await D.DisposeAsync();
			await V.DisposeAsync();
		}

		/// <summary>
		/// Null when the program does not know the device.
		/// </summary>
		public ConnectionState? ConnectionOf(DeviceStandIn device) => DeviceOf(device)?.CurrentStates.ConnectionState;

		public Device DeviceOf(DeviceStandIn device) => Program.App.Services.GetRequiredService<IDeviceService>().Get(device.State.Serial);
	}

	private static async Task WaitUntil(Func<bool> condition, TimeSpan timeout)
	{
		// The condition is checked once more after the loop, so the assertion reports the final
		// state, even if that is reached at the very end.
		for (var until = DateTime.UtcNow + timeout; DateTime.UtcNow < until && !condition();)
			await Task.Delay(200);
		Assert.True(condition());
	}

	/// <summary>
	/// Id 0 creates a new task; the default tag "a" selects only A.
	/// </summary>
	private object NewTask(TaskAction action, string cron, string tag = "a", TaskInterval interval = TaskInterval.Daily, int id = 0) => new
	{
		id, action, interval, cronInterval = cron, tenantId = Tenant,
		tags = new[] { new { id = fixture.Tags[tag], name = tag } }
	};

	private async Task<int> CreateAsync(object task)
	{
		var response = await Client.PostAsJsonAsync("api/scheduledtask", task);
		Assert.Equal(HttpStatusCode.Created, response.StatusCode);
		return (int)JObject.Parse(await response.Content.ReadAsStringAsync())["id"];
	}

	private async Task<JObject> GetAsync(int id) => JObject.Parse(await Client.GetStringAsync($"api/scheduledtask/{id}"));

	private async Task<JObject> WaitForReportAsync(int taskId, TimeSpan timeout)
	{
		JObject report = null;
		// The first non-preview report of the task wins; since the queue is never emptied, each
		// test needs a task id of its own.
		await WaitUntil(() => (report = fixture.Reports.FirstOrDefault(r => (int)r["scheduledTaskId"] == taskId && !(bool)r["preview"])) != null, timeout);
		return report;
	}

	/// <summary>
	/// The device's entry in the event log (api/eventlog/page) of a scheduled run of the action; written from a queue, so waited for
	/// </summary>
	private async Task<JToken> SchedulerEventAsync(UserAction action, string serial)
	{
		// The delay is in the loop's step, so the first query is immediate; 15 s at 200 ms is
		// about 75 queries.
		for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; await Task.Delay(200))
		{
			var request = new { pageSize = 100, filter = new { searchTerm = serial, eventTriggers = new[] { EventTrigger.Scheduler }, userActions = new[] { action } } };
			var page = JArray.Parse(await (await Client.PostAsJsonAsync("api/eventlog/page", request)).Content.ReadAsStringAsync());
			// searchTerm may match more than this serial, so the entry is picked by exact serial.
			if (page.SelectMany(e => e["deviceLogs"]).FirstOrDefault(d => (string)d["serialNumber"] == serial) is { } found)
				return found;
		}
		throw new TimeoutException($"no event-log entry of {action} on {serial}");
	}

	/// <summary>
	/// Null once the task is deleted.
	/// </summary>
	private ITaskRunner Runner(int id) => _program.App.Services.GetRequiredService<ITaskPlanner>().GetTaskRunner(id);

	[Fact]
	public async Task CreatesListsAndGetsATaskWithItsPreview()
	{
		var id = await CreateAsync(NewTask(TaskAction.Reboot, "0 3 * * *"));
		Assert.Contains(JArray.Parse(await Client.GetStringAsync("api/scheduledtask")), t => (int)t["id"] == id);
		var task = await GetAsync(id);
		Assert.Equal("0 3 * * *", (string)task["cronInterval"]);
		Assert.Equal(["a"], task["tags"].Select(t => (string)t["name"]));
		// the planner made its runner and the preview of the devices it will run on
		Assert.IsType<RebootTaskRunner>(Runner(id));
		Assert.True((bool)task["executionReport"]["preview"]);
		// The preview holds only A, the one device tagged "a".
		Assert.Equal(["1300131"], task["executionReport"]["items"].Select(i => (string)i["deviceId"]));
	}

	[Fact]
	public async Task UpdatesATask()
	{
		var id = await CreateAsync(NewTask(TaskAction.Reboot, "0 3 * * *"));
		// The PUT body repeats the id of the route.
		var response = await Client.PutAsJsonAsync($"api/scheduledtask/{id}", NewTask(TaskAction.PowerDown, "30 4 * * 1", "b", TaskInterval.Weekly, id));
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		var task = await GetAsync(id);
		Assert.Equal(((int)TaskAction.PowerDown, (int)TaskInterval.Weekly, "30 4 * * 1"), ((int)task["action"], (int)task["interval"], (string)task["cronInterval"]));
		Assert.Equal(["b"], task["tags"].Select(t => (string)t["name"]));
		// the planner took the new settings
		var runner = Runner(id);
		Assert.IsType<PowerDownTaskRunner>(runner);
		Assert.Equal("30 4 * * 1", runner.CronInterval);
		Assert.Equal([fixture.Tags["b"]], runner.TagIds);
	}

	[Fact]
	public async Task DeletesOneTaskAndTasksInBulk()
	{
		var ids = new[] { await CreateAsync(NewTask(TaskAction.Reboot, "0 3 * * *")), await CreateAsync(NewTask(TaskAction.Reboot, "0 4 * * *")), await CreateAsync(NewTask(TaskAction.Reboot, "0 5 * * *")) };
		// The runners are taken before the deletes so their cancellation can be checked
		// afterwards.
		var runners = ids.Select(Runner).ToList();
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/scheduledtask/{ids[0]}")).StatusCode);
		// Bulk delete takes the ids as repeated id query parameters.
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/scheduledtask/bulk?id={ids[1]}&id={ids[2]}")).StatusCode);
		Assert.DoesNotContain(JArray.Parse(await Client.GetStringAsync("api/scheduledtask")), t => ids.Contains((int)t["id"]));
		Assert.All(ids, id => Assert.Null(Runner(id)));
		// their runners stopped
		Assert.All(runners, r => Assert.True(r.CancellationToken.IsCancellationRequested));
	}

	[Fact]
	public async Task RefusesATemplateTaskWithoutTemplate()
	{
		// Other tests add tasks to the same program, so only the count's change is checked.
		var before = JArray.Parse(await Client.GetStringAsync("api/scheduledtask")).Count;
		var response = await Client.PostAsJsonAsync("api/scheduledtask", NewTask(TaskAction.ApplySettingsTemplate, "0 3 * * *"));
		Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
		Assert.Equal((int)ApiResponseCode.TemplateRequired, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["code"]);
		Assert.Equal(before, JArray.Parse(await Client.GetStringAsync("api/scheduledtask")).Count);
	}

	/// <summary>
	/// A task due at the next minute runs on its devices, saves and pushes its report and writes the event log
	/// </summary>
	[Fact]
	public async Task ADueTaskRunsOnItsDevices()
	{
		// Due every minute: the first run comes within 60 s, and 90 s leaves time for the run
		// itself.
		var id = await CreateAsync(NewTask(TaskAction.PowerDown, "* * * * *"));
		try
		{
			var report = await WaitForReportAsync(id, TimeSpan.FromSeconds(90));
			Assert.True((bool)report["success"], report.ToString());
			Assert.Equal([("1300131", (int)TaskExecutionResult.SuccessTriggered)], report["items"].Select(i => ((string)i["deviceId"], (int)i["result"])));
			// B, tagged "b", must be left on.
			Assert.False(fixture.A.State.Power);
			Assert.True(fixture.B.State.Power);
			Assert.False((bool)(await GetAsync(id))["executionReport"]["preview"]);
			Assert.Equal((int)EventResult.Succeeded, (int)(await SchedulerEventAsync(UserAction.PowerDown, "1300131"))["state"]);
		}
		finally
		{
			// The task is deleted and A powered on again, so later tests find A online.
			await Client.DeleteAsync($"api/scheduledtask/{id}");
			fixture.A.State.Power = true;
		}
	}

	/// <summary>
	/// A device gone offline is not touched; the report and the event log say so
	/// </summary>
	[Fact]
	public async Task AnOfflineDeviceIsSkippedAndReportedOffline()
	{
		await fixture.C.StopAsync();
		try
		{
			// 30 s covers the 15 s connected threshold plus some 3 s polls.
			await WaitUntil(() => fixture.ConnectionOf(fixture.C) == ConnectionState.Offline, TimeSpan.FromSeconds(30));
			// 03:00 on 1 January, so only the manual trigger runs it during the test.
			var id = await CreateAsync(NewTask(TaskAction.Reboot, "0 3 1 1 *", "c"));
			Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/deviceaction/TriggerTask", new { taskId = id })).StatusCode);
			var report = await WaitForReportAsync(id, TimeSpan.FromSeconds(10));
			Assert.False((bool)report["success"]);
			// An offline device counts as a communication issue and fails the whole report.
			Assert.Equal([("1300133", (int)TaskExecutionResult.CommunicationIssue)], report["items"].Select(i => ((string)i["deviceId"], (int)i["result"])));
			var logged = await SchedulerEventAsync(UserAction.Reboot, "1300133");
			Assert.Equal(((int)EventResult.Failed, "Offline"), ((int)logged["state"], (string)logged["errorMessage"]));
		}
		finally
		{
			// C restarts even if an assertion failed, for the tests that follow.
			await fixture.C.StartAsync();
		}
	}

	/// <summary>
	/// The morning PowerUp after a night's PowerDown: the CB went off the network (in Standby), the VZ stayed in Standby;
	/// the VZ is powered up and the CB woken by Wake-on-LAN
	/// </summary>
	[Fact]
	public async Task APowerUpTaskWakesACBOffTheNetworkAndPowersUpAVZInStandby()
	{
		var (cb, vz) = (fixture.D, fixture.V);
		bool Is(DeviceStandIn device, ConnectionState connection, OperatingState operating) =>
			fixture.DeviceOf(device).CurrentStates is var states && states.ConnectionState == connection && states.OperatingState == operating;
		// Wake-on-LAN needs the MACs, which the program reads after the device is added; the poll right after may still count it offline
		await WaitUntil(() => fixture.DeviceOf(cb).Mac1 != null && fixture.DeviceOf(vz).Mac1 != null, TimeSpan.FromSeconds(20));
		// 4 s is longer than the 3 s poll cycle, so a poll after the MACs were read has decided
		// the states.
		await Task.Delay(TimeSpan.FromSeconds(4));
		await WaitUntil(() => Is(cb, ConnectionState.Online, OperatingState.Idle) && Is(vz, ConnectionState.Online, OperatingState.Idle), TimeSpan.FromSeconds(20));
		var down = await CreateAsync(NewTask(TaskAction.PowerDown, "0 3 1 1 *", "f"));
		Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/deviceaction/TriggerTask", new { taskId = down })).StatusCode);
		Assert.All((await WaitForReportAsync(down, TimeSpan.FromSeconds(20)))["items"], i => Assert.Equal((int)TaskExecutionResult.SuccessTriggered, (int)i["result"]));
		// the CB goes off the network in Standby, the VZ in Standby; a poll that read the CB's state in the moment around the power-down
		// takes it to OfflinePending (which a PowerUp skips) or Idle instead: then the CB is woken and powered down anew (twice at most)
		for (var attempt = 0; ; attempt++)
		{
			await WaitUntil(() => fixture.ConnectionOf(cb) == ConnectionState.Offline && Is(vz, ConnectionState.Online, OperatingState.Standby), TimeSpan.FromSeconds(40));
			// After the third attempt the test goes on whatever state the CB is in.
			if (attempt == 2 || Is(cb, ConnectionState.Offline, OperatingState.Standby))
				break;
			Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/deviceaction/WakeOnLan", new { deviceIds = new[] { cb.State.Serial } })).StatusCode);
			await WaitUntil(() => Is(cb, ConnectionState.Online, OperatingState.Idle), TimeSpan.FromSeconds(30));
			Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/deviceaction/PowerDown", new { deviceIds = new[] { cb.State.Serial } })).StatusCode);
		}

		var up = await CreateAsync(NewTask(TaskAction.PowerUp, "0 3 1 1 *", "f"));
		Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/deviceaction/TriggerTask", new { taskId = up })).StatusCode);
		var report = await WaitForReportAsync(up, TimeSpan.FromSeconds(20));
		// Sorted by serial, so 1300136 (the CB) comes before 1300137 (the VZ).
		Assert.Equal([(cb.State.Serial, (int)TaskExecutionResult.SuccessTriggered), (vz.State.Serial, (int)TaskExecutionResult.SuccessTriggered)],
			report["items"].Select(i => ((string)i["deviceId"], (int)i["result"])).Order());
		await WaitUntil(() => vz.State.Power && Is(vz, ConnectionState.Online, OperatingState.Idle), TimeSpan.FromSeconds(20));
		// The CB gets more time: it must first wake by Wake-on-LAN, then come online.
		await WaitUntil(() => cb.State.Power && Is(cb, ConnectionState.Online, OperatingState.Idle), TimeSpan.FromSeconds(30));
	}

	[Fact]
	public async Task ATaskTriggeredByHandRunsAtOnce()
	{
		var id = await CreateAsync(NewTask(TaskAction.Reboot, "0 3 1 1 *", "b"));
		var response = await Client.PostAsJsonAsync("api/deviceaction/TriggerTask", new { taskId = id });
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		var report = await WaitForReportAsync(id, TimeSpan.FromSeconds(10));
		Assert.Equal([("1300132", (int)TaskExecutionResult.SuccessTriggered)], report["items"].Select(i => ((string)i["deviceId"], (int)i["result"])));
		Assert.Contains(fixture.B.State.Log, line => line.Contains("reboot"));
		Assert.Equal((int)EventResult.Succeeded, (int)(await SchedulerEventAsync(UserAction.Reboot, "1300132"))["state"]);
	}

	/// <summary>
	/// An onboarding task runs on a device that calls in to the management hub and is onboarded (registered, granted, tagged "d");
	/// one deleted before (for tag "e") does not run on its device
	/// </summary>
	[Fact]
	public async Task AnOnboardingTaskRunsWhenADeviceIsOnboarded()
	{
		// A task for "e" created and deleted at once must not run when E is onboarded.
		var deleted = await CreateAsync(NewTask(TaskAction.PowerDown, null, "e", TaskInterval.OnOnboarding));
		Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"api/scheduledtask/{deleted}")).StatusCode);
		var id = await CreateAsync(NewTask(TaskAction.PowerDown, null, "d", TaskInterval.OnOnboarding));

		// The call-ins sign in to the management hub with the program's own decrypted hub secret.
		var secret = Encoding.UTF8.GetString(_program.App.Services.GetRequiredService<ICryptoService>().GetDecryptedKey(EncryptionTarget.MgmtHub));
		async Task<DeviceStandIn> CallInAsync(int n, string tag)
		{
			var device = new DeviceStandIn(new DeviceStandInOptions
			{
				Address = $"127.0.0.{n}", Serial = $"1300{n}", Port = TestProgram.FreePort(), SecurePort = 0, DiscoveryPort = TestProgram.FreePort(),
				BroadcastAddress = "", Hub = _program.Url.Replace("http", "ws") + "/mgmt", Secret = secret
			});
			// Registered before it starts, so at its first call-in the device is granted, tagged
			// and onboarded.
			var registered = await Client.PostAsJsonAsync("api/deviceregistration", new
			{
				macAddress = device.State.Mac, serialNumber = device.State.Serial, tenantId = Tenant,
				accessPermission = DeviceAccessPermission.Granted, tags = new[] { new { id = fixture.Tags[tag], name = tag } }
			});
			Assert.Equal(HttpStatusCode.Created, registered.StatusCode);
			await device.StartAsync();
			return device;
		}
		await using var d = await CallInAsync(134, "d");
		await using var e = await CallInAsync(135, "e");
		// Taken after both call-ins started; the wait further down counts from here.
		var onboarded = DateTime.UtcNow;

		// it runs 5 s after the onboarding, at the next poll (10 s)
		var report = await WaitForReportAsync(id, TimeSpan.FromSeconds(30));
		Assert.Equal([("1300134", (int)TaskExecutionResult.SuccessTriggered)], report["items"].Select(i => ((string)i["deviceId"], (int)i["result"])));
		Assert.True((bool)report["success"]);
		Assert.False(d.State.Power);

		// the deleted task would have run by now
		await Task.Delay(onboarded.AddSeconds(16) - DateTime.UtcNow is { Ticks: > 0 } rest ? rest : TimeSpan.Zero);
		Assert.True(e.State.Power);
	}

	/// <summary>
	/// "999" in the day field is the last day of the (next scheduled) month, as the runner computes the next run
	/// </summary>
	[Fact]
	public async Task ACronTaskRunsNextOnTheLastDayOfTheMonth()
	{
		var monthly = (TaskRunner)Runner(await CreateAsync(NewTask(TaskAction.Reboot, "0 3 999 * *", interval: TaskInterval.Monthly)));
		// 2024 is a leap year, so February ends on the 29th; in 2023 on the 28th.
		Assert.Equal(new DateTime(2024, 2, 29, 3, 0, 0), monthly.GetNextExecutionTime(new DateTime(2024, 2, 10)));
		Assert.Equal(new DateTime(2023, 2, 28, 3, 0, 0), monthly.GetNextExecutionTime(new DateTime(2023, 2, 10)));
		// after this month's run: the next month's last day
		Assert.Equal(new DateTime(2024, 2, 29, 3, 0, 0), monthly.GetNextExecutionTime(new DateTime(2024, 1, 31, 3, 0, 5)));
		Assert.Equal(new DateTime(2024, 5, 31, 3, 0, 0), monthly.GetNextExecutionTime(new DateTime(2024, 4, 30, 3, 0, 5)));

		var someMonths = (TaskRunner)Runner(await CreateAsync(NewTask(TaskAction.Reboot, "30 22 999 2,4 *", interval: TaskInterval.Monthly)));
		// With months 2 and 4 only, from 5 March the next run is 30 April at 22:30.
		Assert.Equal(new DateTime(2024, 4, 30, 22, 30, 0), someMonths.GetNextExecutionTime(new DateTime(2024, 3, 5)));
		// After the April run the next due month is February of the following year.
		Assert.Equal(new DateTime(2025, 2, 28, 22, 30, 0), someMonths.GetNextExecutionTime(new DateTime(2024, 4, 30, 23, 0, 0)));
		Assert.Equal(new DateTime(2025, 2, 28, 22, 30, 0), someMonths.GetNextExecutionTime(new DateTime(2024, 11, 15)));

		// a task for one date runs on that date at the cron's time, and never once the date is past
		async Task<TaskRunner> Once(DateTime date) => (TaskRunner)Runner(await CreateAsync(new { action = TaskAction.Reboot, interval = TaskInterval.NoRepeat, cronInterval = "15 6 * * *", executionDate = date, tenantId = Tenant, tags = Array.Empty<object>() }));
		// 6:15 is 6.25 hours after midnight of the given date.
		Assert.Equal(DateTime.Today.AddDays(2).AddHours(6.25), (await Once(DateTime.Today.AddDays(2))).GetNextExecutionTime(DateTime.Now));
		// DateTime.MaxValue marks a task that will never run again.
		Assert.Equal(DateTime.MaxValue, (await Once(DateTime.Today.AddDays(-1))).GetNextExecutionTime(DateTime.Now));
	}
}
