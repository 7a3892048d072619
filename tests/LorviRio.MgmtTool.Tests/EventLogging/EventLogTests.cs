/*
 * Drives the event-log API of one shared program, where adding a device at an unreachable loopback
 * address makes it write a failed CreateDevice entry. AddUnreachableDevice triggers such an entry
 * and finds it by address through the page endpoint. Post, Page, PageIds and Count wrap the POST
 * endpoints and fail on any error status. Tests cover paging by date, reading one entry, read
 * acknowledgement, delete, clear, CSV export, column and general filters and the notification
 * mail. All tests share one database, so assertions compare counts before and after or intersect
 * results with the test's own ids.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Xunit;

namespace LorviRio.MgmtTool.Tests.EventLogging;

/// <summary>
/// The event-log as the web-app uses it (api/eventlog), with entries the program writes itself, and the mail
/// to a user with event-log notifications on (SMTP sink on loopback).
/// </summary>
[Collection(ProgramCollection.Name)]
public class EventLogTests : IClassFixture<EventLogTests.Program>
{
	/// <summary>
	/// One program for the class; admin has notifications on, bob has them off
	/// </summary>
	public sealed class Program : IAsyncLifetime
	{
		/// <summary>
		/// Static, so the device in AddingAndRenamingADeviceLeaveEntries listens on the same ports
		/// the program's communicator uses.
		/// </summary>
		public static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort();
		public SimpleSmtpServer Smtp;
		public TestProgram Started;

		public async Task InitializeAsync()
		{
			// SMTP sink on loopback at a free port, given to the program as its mail server.
			Smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(TestProgram.FreePort()).Build();
			// The pipe delimiter set here is what the export test expects in the CSV.
			Started = await TestProgram.StartAsync(new
			{
				DeviceManagement = new { DiscoveryTimeout = 300, PollCycleSeconds = 3, DeviceDiscoveryEnabled = true },
				RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort },
				MailServer = new { MailPort = Smtp.Configuration.Port, UseAuthentication = false },
				DataExport = new { CSVDelimiter = "|" },
			});
			using (var scope = Started.CreateScope())
			{
				var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
				// bob is an Operator with notifications off, so the mail test can show that only
				// admin is mailed.
				await SeedHelper.CreateUser(users, "bob", "Bob-12345", "Operator", "en");
				foreach (var (name, notify) in new[] { ("admin", true), ("bob", false) })
				{
					var user = await users.FindByNameAsync(name);
					user.Email = name + "@test.local";
					user.EventLogNotification = notify;
					// Each user update must succeed, or the mail test would rest on wrong
					// settings.
					Assert.True((await users.UpdateAsync(user)).Succeeded);
				}
			}
			// Login happens after seeding, as admin, whose name the logged entries carry.
			await Started.LoginAsync();
		}

		public async Task DisposeAsync()
		{
			await Started.DisposeAsync();
			Smtp.Dispose();
		}
	}

	private readonly SimpleSmtpServer _smtp;
	private readonly TestProgram _program;

	public EventLogTests(Program program)
	{
		(_smtp, _program) = (program.Smtp, program.Started);
	}

	/// <summary>
	/// Adds a device at a loopback address where none answers: the program logs the failed creation. Returns the entry.
	/// </summary>
	private async Task<JObject> AddUnreachableDevice(string address)
	{
		// Nothing answers at the address, so the add fails with 404 and the program logs the
		// failure.
		var response = await _program.Client.PostAsJsonAsync("api/device", new { address, description = "desc " + address });
		Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
		// The entry is written asynchronously, so up to 50 searches run 100 ms apart; a one-row
		// page lists the newest match first, which is this address's entry.
		for (var i = 0; i < 50; i++)
		{
			var entry = await Page(new { pageSize = 1, filter = new { searchTerm = address } });
			if (entry.Any())
				return (JObject)entry[0];
			await Task.Delay(100);
		}
		throw new TimeoutException("no event-log entry for " + address);
	}

	private async Task<JToken> Post(string url, object body)
	{
		// Fails with the response body as message on any error status; the body is parsed as any
		// JSON token, an array for pages and a number for counts.
		var response = await _program.Client.PostAsJsonAsync(url, body);
		var text = await response.Content.ReadAsStringAsync();
		Assert.True(response.IsSuccessStatusCode, text);
		return JToken.Parse(text);
	}

	private Task<JToken> Page(object request) => Post("api/eventlog/page", request);

	private async Task<int[]> PageIds(object request) => (await Page(request)).Select(e => (int)e["id"]).ToArray();

	/// <summary>
	/// unread goes in the query string, and the body is an empty object.
	/// </summary>
	private async Task<int> Count(bool unread = false) => (int)await Post($"api/eventlog/count?unread={unread}", new { });

	/// <summary>
	/// filterValue holds the value as a JSON string inside the request, so new { searchTerm = "dmi"
	/// } becomes "{\"searchTerm\":\"dmi\"}"; the type number is passed through unchanged.
	/// </summary>
	private static object Column(string key, int type, object value) => new { key, type, active = true, filterValue = JsonConvert.SerializeObject(value) };

	[Fact]
	public async Task PageListsNewestFirstAndGoesOnAfterTheLatestValue()
	{
		var first = await AddUnreachableDevice("127.0.0.71");
		var second = await AddUnreachableDevice("127.0.0.72");
		// Without a serial the target shows as "- - -", with one affected device and the logged-in
		// user.
		Assert.Equal(("- - -", 1, "admin"), ((string)second["target"], (int)second["affectedDevices"], (string)second["userName"]));
		Assert.Equal(((int)UserAction.CreateDevice, (int)EventResult.Failed), ((int)second["userAction"], (int)second["result"]));

		var page = await Page(new { pageSize = 1 });
		Assert.Equal((int)second["id"], (int)page.Single()["id"]);
		// Passing the date of the last row shown as latestValue returns the entries after it, here
		// the older first entry.
		var next = await Page(new { pageSize = 1, latestValue = (DateTime)page[0]["executionDate"] });
		Assert.Equal((int)first["id"], (int)next.Single()["id"]);
	}

	[Fact]
	public async Task AddingAndRenamingADeviceLeaveEntries()
	{
		await using var device = await DeviceStandIn.StartAsync(new DeviceStandInOptions { Address = "127.0.0.85", Serial = "1700085", Port = Program.WsPort, SecurePort = Program.WssPort, VZPort = 0 });
		var added = await _program.Client.PostAsJsonAsync("api/device", new { address = "127.0.0.85", password = "Password" });
		Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
		// the action waits for the device's first poll (offline before: 409)
		HttpResponseMessage renamed = null;
		// Waits 200 ms after each try and stops at the first status other than 409, or after 50
		// tries.
		for (var i = 0; i < 50 && renamed?.StatusCode is null or HttpStatusCode.Conflict; i++, await Task.Delay(200))
			renamed = await _program.Client.PostAsJsonAsync("api/deviceaction/RenameDevice", new { deviceIds = new[] { "1700085" }, newName = "Room 85" });
		Assert.True(renamed.IsSuccessStatusCode, await renamed.Content.ReadAsStringAsync());
		// The device itself now carries the new name.
		Assert.Equal("Room 85", device.State.Name);

		JToken entries = null;
		// Waits until the search for the serial returns both entries.
		for (var i = 0; i < 50 && entries?.Count() != 2; i++, await Task.Delay(100))
			entries = await Page(new { pageSize = 10, filter = new { searchTerm = "1700085" } });
		// Newest first: the rename, with the new name as trigger info, then the creation with
		// empty trigger info.
		Assert.Equal([((int)UserAction.RenameDevice, "Room 85"), ((int)UserAction.CreateDevice, "")], entries.Select(e => ((int)e["userAction"], (string)e["triggerInfo"])));
		Assert.All(entries, e => Assert.Equal(((int)EventResult.Succeeded, "1700085"), ((int)e["result"], (string)e["target"])));
	}

	[Fact]
	public async Task GetReturnsTheEntryWithItsDevices()
	{
		var id = (int)(await AddUnreachableDevice("127.0.0.73"))["id"];
		var entry = JObject.Parse(await _program.Client.GetStringAsync($"api/eventlog/{id}"));
		var device = entry["deviceLogs"].Single();
		// The device row of a failed creation keeps the address and description from the request,
		// along with the error text.
		Assert.Equal(("127.0.0.73", "desc 127.0.0.73", "Device not reachable"), ((string)device["ipAddress"], (string)device["description"], (string)device["errorMessage"]));
	}

	[Fact]
	public async Task CountAndReadAckCountTheUnreadEntries()
	{
		var id = (int)(await AddUnreachableDevice("127.0.0.74"))["id"];
		var (all, unread) = (await Count(), await Count(true));
		// Other tests also add entries, so only the relation between the two counts is fixed.
		Assert.True(unread >= 1 && all >= unread);

		// Acknowledging one id lowers the unread count by one and leaves the total unchanged.
		Assert.True((await _program.Client.PostAsJsonAsync("api/eventlog/readack", new { ids = new[] { id }, readAcknowledge = true })).IsSuccessStatusCode);
		Assert.Equal((all, unread - 1), (await Count(), await Count(true)));
		Assert.DoesNotContain(id, await PageIds(new { pageSize = 100, filter = new { unreadOnly = true } }));

		// An empty id list with readAcknowledge true acknowledges every entry, leaving none
		// unread.
		Assert.True((await _program.Client.PostAsJsonAsync("api/eventlog/readack", new { ids = Array.Empty<int>(), readAcknowledge = true })).IsSuccessStatusCode);
		Assert.Equal(0, await Count(true));
	}

	[Fact]
	public async Task DeleteAndBulkDeleteRemoveTheirEntries()
	{
		var ids = new List<int>();
		foreach (var address in new[] { "127.0.0.75", "127.0.0.76", "127.0.0.77" })
			ids.Add((int)(await AddUnreachableDevice(address))["id"]);
		var count = await Count();

		Assert.True((await _program.Client.DeleteAsync($"api/eventlog/{ids[0]}")).IsSuccessStatusCode);
		// Bulk delete takes the ids as repeated id query parameters.
		Assert.True((await _program.Client.DeleteAsync($"api/eventlog/bulk?id={ids[1]}&id={ids[2]}")).IsSuccessStatusCode);
		// The total drops by exactly the three deleted entries.
		Assert.Equal(count - 3, await Count());
		Assert.Empty((await PageIds(new { pageSize = 1000 })).Intersect(ids));
	}

	[Fact]
	public async Task ClearRemovesAllEntriesAndTellsHowMany()
	{
		await AddUnreachableDevice("127.0.0.78");
		var count = await Count();
		var response = await _program.Client.DeleteAsync("api/eventlog/clear");
		Assert.True(response.IsSuccessStatusCode);
		// The response body is the number of removed entries.
		Assert.Equal(count, int.Parse(await response.Content.ReadAsStringAsync()));
		Assert.Equal(0, await Count());
	}

	[Fact]
	public async Task ExportWritesOneLinePerDeviceWithTheConfiguredDelimiter()
	{
		var id = (int)(await AddUnreachableDevice("127.0.0.79"))["id"];
		var response = await _program.Client.PostAsJsonAsync("api/eventlog/export", new { ids = new[] { id } });
		Assert.True(response.IsSuccessStatusCode);
		// The export starts with a byte-order mark and separates lines with CRLF; both are
		// stripped before comparing.
		var lines = (await response.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal("ExecutionDate|UserAction|Trigger|TriggerInfo|UserName|CorrelationId|SerialNumber|IPAddress|Description|FWVersion|State|ErrorMessage", lines[0]);
		// Empty fields between delimiters are columns this entry leaves blank; the row ends with
		// its device's state and error message.
		Assert.EndsWith("|CreateDevice|Manual||admin||- - -|127.0.0.79|desc 127.0.0.79||Failed|Device not reachable", lines.Single(l => l.Contains("127.0.0.79")));
	}

	[Fact]
	public async Task FiltersSelectByColumnsResultsSearchTermAndTrigger()
	{
		// Two more entries are written directly through the event logger: one state transition
		// with Success and one scheduled reboot with Failed.
		using (var scope = _program.CreateScope())
		{
			var eventLogger = scope.ServiceProvider.GetRequiredService<IEventLogger>();
			eventLogger.AddDeviceLogs(UserAction.StateTransitionOnline, EventTrigger.StateTransition, [new EventLogDevice { SerialNumber = "SN-A1", IpAddress = "127.0.0.81", State = EventResult.Success }]);
			eventLogger.AddDeviceLogs(UserAction.Reboot, EventTrigger.ScheduledTask, [new EventLogDevice { SerialNumber = "SN-B2", IpAddress = "127.0.0.82", State = EventResult.Failed }]);
		}
		var c = (int)(await AddUnreachableDevice("127.0.0.83"))["id"];
		var all = await PageIds(new { pageSize = 1000 });
		// Pages list newest first, so with the entries written in the order a, b, c, the entry c
		// is at index 0.
		var (a, b) = (all[2], all[1]);
		Assert.Equal(c, all[0]);
		// Keeps only this test's three ids, sorted ascending, so entries from other tests do not
		// affect the comparisons.
		async Task<int[]> Select(object request) => (await PageIds(request)).Intersect([a, b, c]).Order().ToArray();

		// The serial pattern "^SN-B" matches only b's device.
		Assert.Equal([b], await Select(new { pageSize = 1000, columnFilters = new[] { Column("deviceLogs.serialNumber", 0, new { searchTerm = "^SN-B" }) } }));
		// "dmi" in the user name matches c, the only one of the three added by admin.
		Assert.Equal([c], await Select(new { pageSize = 1000, columnFilters = new[] { Column("userName", 0, new { searchTerm = "dmi" }) } }));
		// Selecting the state-transition and scheduled-task triggers picks a and b.
		Assert.Equal([a, b], await Select(new { pageSize = 1000, columnFilters = new[] { Column("trigger", 3, new { stateTransition = true, scheduledTask = true }) } }));
		// A user-name trigger filter for admin picks the manually triggered c.
		Assert.Equal([c], await Select(new { pageSize = 1000, columnFilters = new[] { Column("trigger", 3, new { userNames = new[] { "admin" } }) } }));
		Assert.Equal([a], await Select(new { pageSize = 1000, columnFilters = new[] { Column("result", 3, new { ids = new[] { (int)EventResult.Succeeded } }) } }));
		// Filtering by the Failed result picks b and c.
		Assert.Equal([b, c], await Select(new { pageSize = 1000, filter = new { eventResults = new[] { EventResult.Failed } } }));
		// The general search term matches a by its device's IP address.
		Assert.Equal([a], await Select(new { pageSize = 1000, filter = new { searchTerm = "127.0.0.81" } }));
		// A date window starting an hour from now holds none of the entries.
		Assert.Empty(await Select(new { pageSize = 1000, columnFilters = new[] { Column("executionDate", 1, new { from = DateTime.UtcNow.AddHours(1), to = DateTime.UtcNow.AddHours(2) }) } }));
	}

	[Fact]
	public async Task NewEntriesAreMailedToUsersWithNotificationsOn()
	{
		var entry = await AddUnreachableDevice("127.0.0.84");
		// The entry's date as UTC text, in the form the mail body is searched for.
		var date = ((DateTime)entry["executionDate"]).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
		// the notifier mails once a minute
		for (var i = 0; i < 90 && !_smtp.ReceivedEmail.Any(m => m.MessageParts[0].BodyData.Contains(date)); i++)
			await Task.Delay(1000);
		// Exactly one mail may contain this entry's date.
		var mail = Assert.Single(_smtp.ReceivedEmail, m => m.MessageParts[0].BodyData.Contains(date));
		// The subject carries the number of new entries.
		Assert.Matches("^vSolution Link Pro - [0-9]+ new event-log entries$", mail.Subject);
		Assert.Contains("CreateDevice", mail.MessageParts[0].BodyData);
		// Every received mail went to admin alone; bob, with notifications off, gets none.
		Assert.All(_smtp.ReceivedEmail, m => Assert.Equal("admin@test.local", m.ToAddresses.Single().Address));
	}
}
