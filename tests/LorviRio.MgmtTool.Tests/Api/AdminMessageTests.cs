/*
 * Starts two DeviceStandIn devices of family CB at two loopback addresses, then a TestProgram
 * configured with their shared ports and with device discovery on. It adds both devices over the
 * API and listens on the devicedata SignalR hub for admin-message broadcast reports. Reports are
 * queued on the hub's thread and taken by the test through NextReport, which matches them by
 * message id and active flag. The single test waits until both devices are connected, creates an
 * active message, checks the report, the device state and the event log, and then switches the
 * message off.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Api;

/// <summary>
/// Admin messages sent by the started program to CB stand-ins it added, with the broadcast reports it pushes
/// </summary>
[Collection(ProgramCollection.Name)]
public class AdminMessageTests : IAsyncLifetime
{
	/// <summary>
	/// Filled by the hub handler on its own thread and drained by NextReport on the test thread, so
	/// a blocking thread-safe queue is used; a report that NextReport does not match is taken out
	/// and dropped.
	/// </summary>
	private readonly BlockingCollection<JObject> _reports = new();
	private DeviceStandIn _cb, _oldCb;
	private TestProgram _program;
	private HubConnection _hub;

	public async Task InitializeAsync()
	{
		// The same three port numbers go to both devices and to the program, so the devices differ
		// only by their loopback address.
		int wsPort = TestProgram.FreePort(), wssPort = TestProgram.FreePort(), discoveryPort = TestProgram.FreePort();
		DeviceStandInOptions Options(string address, string serial, string firmware) => new()
		{
			Address = address, Type = DeviceFamily.CB, Serial = serial, Model = "CB1", Firmware = firmware, Port = wsPort, SecurePort = wssPort, DiscoveryPort = discoveryPort
		};
		_cb = await DeviceStandIn.StartAsync(Options("127.0.0.151", "1500151", "1.60a"));
		// This device has older firmware than the first; the test expects it to be refused the
		// message, with report state 4 and "FW version invalid" in the event log.
		_oldCb = await DeviceStandIn.StartAsync(Options("127.0.0.152", "1500152", "1.40a"));
		_program = await TestProgram.StartAsync(new
		{
			RallaRenCommunicator = new { CBWebSocketPort = wsPort, CBWebSocketSecurePort = wssPort },
			DeviceManagement = new { DeviceDiscoveryEnabled = true },
			CommunicationOptions = new { DeviceDiscoveryPort = discoveryPort }
		});
		// The returned token is given to the hub connection later through its AccessTokenProvider.
		var token = await _program.LoginAsync();
		foreach (var device in new[] { _cb, _oldCb })
		{
			var added = await _program.Client.PostAsJsonAsync("api/device", new { address = device.Options.Address, password = "Password" });
			// The response body is used as the assertion message, so a refused add shows the
			// reason.
			Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
		}
		_hub = new HubConnectionBuilder()
			.WithUrl(_program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(token))
			.Build();
		// The payload arrives as JsonElement and is parsed again as a JObject, so tests can index
		// it by its camelCase property names.
		_hub.On<JsonElement>("OnAdminMessageBroadcastReportUpdated", dto => _reports.Add(JObject.Parse(dto.GetRawText())));
		// The connection is started only after the handler is registered, so no report pushed
		// after connecting goes unhandled.
		await _hub.StartAsync();
	}

	public async Task DisposeAsync()
	{
		await _hub.DisposeAsync();
		await _program.DisposeAsync();
		await _cb.DisposeAsync();
		await _oldCb.DisposeAsync();
	}

	/// <summary>
	/// Waits up to 30 seconds for each next report and drops any report for another message or with
	/// the other active flag. Because the limit restarts with every report, the total wait can
	/// exceed 30 s while unrelated reports keep arriving. If nothing arrives in time, it throws
	/// TimeoutException.
	/// </summary>
	private JObject NextReport(int messageId, bool active)
	{
		while (_reports.TryTake(out var report, TimeSpan.FromSeconds(30)))
			if ((int)report["adminMessageId"] == messageId && (bool)report["active"] == active)
				return report;
		throw new TimeoutException($"no broadcast report of message {messageId} (active {active})");
	}

	/// <summary>
	/// Picks the report item whose deviceDescription is the device's own name; Single throws if
	/// that device is missing or listed twice.
	/// </summary>
	private static int State(JObject report, DeviceStandIn device) =>
		(int)report["items"].Single(i => (string)i["deviceDescription"] == device.State.Name)["state"];

	[Fact]
	public async Task ActiveMessageReachesTheCBsAndIsWithdrawnWhenSwitchedOff()
	{
		// the devices added come online with the next discovery answer
		JArray devices = null;
		// Polls once a second, up to 60 times, until every listed device has connectionState 1.
		// The null-conditional check keeps the loop running before the first fetch. If the limit
		// runs out, the test goes on with the last list.
		for (var i = 0; i < 60 && devices?.All(d => (int)d["currentStates"]["connectionState"] == 1) != true; i++)
		{
			await Task.Delay(1000);
			devices = JArray.Parse(await _program.Client.GetStringAsync("api/device/list"));
		}
		// The message is created for the tenant of the first listed device.
		var tenantId = (int)devices.First()["tenantId"];
		var created = await _program.Client.PostAsJsonAsync("api/adminmessage", new { type = 1, content = "Meeting moved to room 4 – Müller", active = true, tenantId });
		// The id from the creation response is used to match reports and to address the message in
		// the state PUT.
		var id = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["id"];

		var report = NextReport(id, true);
		Assert.Equal(1, State(report, _cb)); // Sent
		Assert.Equal(4, State(report, _oldCb)); // firmware without admin messages
		// success is false because one of the two devices could not take the message.
		Assert.False((bool)report["success"]);
		Assert.True(_cb.State.AdminMessageActive);
		Assert.Equal("Meeting moved to room 4 – Müller", _cb.State.AdminMessage);
		Assert.Equal(1, _cb.State.AdminMessageType); // a text line
		Assert.Null(_oldCb.State.AdminMessage);
		// the event-log entry gives each device its own result, whatever the order of the report
		JToken entry = null;
		// The entry may not exist yet, so the first page of 10 entries is fetched up to 50 times,
		// 200 ms apart (about 10 s in all), until an AdminMessageActivated entry appears.
		for (var i = 0; i < 50 && entry == null; i++, await Task.Delay(200))
			entry = JArray.Parse(await (await _program.Client.PostAsJsonAsync("api/eventlog/page", new { pageSize = 10 })).Content.ReadAsStringAsync())
				.FirstOrDefault(e => (int)e["userAction"] == (int)UserAction.AdminMessageActivated);
		var logs = JObject.Parse(await _program.Client.GetStringAsync($"api/eventlog/{(int)entry["id"]}"))["deviceLogs"];
		// Sorting the (serial, state, error) tuples makes the comparison independent of the order
		// in the entry; the serials are the ones given to the two devices.
		Assert.Equal([("1500151", (int)EventResult.Succeeded, ""), ("1500152", (int)EventResult.Failed, "FW version invalid")],
			logs.Select(l => ((string)l["serialNumber"], (int)l["state"], (string)l["errorMessage"])).Order());
		// Single asserts that exactly one message is stored; its broadcastReport keeps the Sent
		// state of the CB device.
		var stored = JArray.Parse(await _program.Client.GetStringAsync("api/adminmessage")).Single();
		Assert.Equal(1, (int)stored["broadcastReport"]["items"].Single(i => (string)i["deviceDescription"] == _cb.State.Name)["state"]);

		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PutAsync($"api/adminmessage/{id}/state?active=false", null)).StatusCode);
		// The new report is matched with active false, so any leftover report of the activation is
		// skipped.
		report = NextReport(id, false);
		Assert.Equal(1, State(report, _cb));
		Assert.False(_cb.State.AdminMessageActive);
		Assert.False((bool)JArray.Parse(await _program.Client.GetStringAsync("api/adminmessage")).Single()["active"]);
		// An unknown message id gets 404.
		Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.PutAsync("api/adminmessage/999/state?active=true", null)).StatusCode);
	}
}
