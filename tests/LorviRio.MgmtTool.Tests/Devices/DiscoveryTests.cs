/*
 * Runs a program with broadcast discovery on, short poll and offline thresholds and an SMTP sink.
 * It starts device objects on loopback addresses that all share one WebSocket port pair. The
 * fixture hands out devices through StartDeviceAsync and disposes them all after the program.
 * Tests read device state through api/device/list, the web UI's SignalR hub and the sink's
 * received mail. They wait with WaitUntilAsync because discovery, polling and cleanup run on the
 * program's own timers.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Devices;

/// <summary>
/// The program's background services against device stand-ins on loopback: discovery by broadcast to 127.255.255.255 from
/// 127.0.0.1, the polled state pushed to the web UI hub, the health check and the removal of devices offline too long
/// </summary>
[Collection(ProgramCollection.Name)]
public class DiscoveryTests : IClassFixture<DiscoveryTests.Discovery>
{
	private readonly Discovery _discovery;

	public DiscoveryTests(Discovery discovery) => _discovery = discovery;

	/// <summary>
	/// The program discovering every 3 s; a device is offline 6 s after its last answer and removed when offline at the
	/// cleanup (the first 5 minutes after the start); the health mail goes to an SMTP sink
	/// </summary>
	public class Discovery : IAsyncLifetime
	{
		/// <summary>
		/// Static, so the ports are chosen once and the program's communicator and every device use
		/// the same pair; devices differ only by address.
		/// </summary>
		private static readonly int WsPort = TestProgram.FreePort(), WssPort = TestProgram.FreePort();
		/// <summary>
		/// Every started device, kept so DisposeAsync can stop it.
		/// </summary>
		private readonly List<DeviceStandIn> _started = [];
		public TestProgram Program { get; private set; }
		public SimpleSmtpServer Smtp { get; private set; }
		public string Token { get; private set; }

		public async Task<DeviceStandIn> StartDeviceAsync(string address, DeviceFamily type = DeviceFamily.CB, string model = "CB1", string firmware = "1.60a")
		{
			var device = await DeviceStandIn.StartAsync(new DeviceStandInOptions
			{
				Address = address, Type = type, Serial = "17000" + address.Split('.')[3], Model = model, Firmware = firmware, Port = WsPort, SecurePort = WssPort
			});
			_started.Add(device);
			return device;
		}

		public async Task InitializeAsync()
		{
			// Sink on loopback at a random port, whose port is passed to the program's mail
			// settings below.
			Smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
			Program = await TestProgram.StartAsync(new
			{
				DeviceManagement = new
				{
					DeviceDiscoveryEnabled = true, PollCycleSeconds = 3, StatusConnectedThreshold = 6, AutoDeleteThreshold = 0,
					DeviceDiscoveryOptions = new { Multicast = false }
				},
				RallaRenCommunicator = new { CBWebSocketPort = WsPort, CBWebSocketSecurePort = WssPort },
				MailServer = new { MailPort = Smtp.Configuration.Port, UseAuthentication = false }
			});
			// The returned token serves as the access token for the tests' SignalR connections.
			Token = await Program.LoginAsync();
		}

		public async Task DisposeAsync()
		{
			await Program.DisposeAsync();
			Smtp.Dispose();
			foreach (var device in _started)
				await device.DisposeAsync();
		}
	}

	/// <summary>
	/// Returns the first listed device with the given serial, or null while the program does not
	/// list it.
	/// </summary>
	private async Task<JToken> DeviceAsync(string serial) =>
		(JArray.Parse(await _discovery.Program.Client.GetStringAsync("api/device/list"))).FirstOrDefault(d => (string)d["serialNumber"] == serial);

	/// <summary>
	/// Null-conditional access makes a missing device compare unequal to Online, so it counts as
	/// not online.
	/// </summary>
	private async Task<bool> IsOnlineAsync(string serial) => (int?)(await DeviceAsync(serial))?["currentStates"]["connectionState"] == (int)ConnectionState.Online;

	/// <summary>
	/// Polls every 500 ms until the condition holds or the timeout passes, then asserts one last
	/// evaluation, so a condition that turns true at the deadline still passes.
	/// </summary>
	private static async Task WaitUntilAsync(Func<Task<bool>> condition, TimeSpan timeout)
	{
		var end = DateTime.UtcNow + timeout;
		while (!await condition() && DateTime.UtcNow < end)
			await Task.Delay(500);
		Assert.True(await condition());
	}

	[Fact]
	public async Task FindsBothDevicesAndPushesTheirStateToTheWebUi()
	{
		// Filled by hub callbacks on other threads, hence the lock around every access.
		var data = new List<DeviceDto>();
		var states = new List<DeviceStateDto>();
		await using var hub = new HubConnectionBuilder()
			.WithUrl(_discovery.Program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(_discovery.Token)).Build();
		hub.On<DeviceDto[]>("OnDeviceDataUpdated", d => { lock (data) data.AddRange(d); });
		hub.On<DeviceStateDto[]>("OnDeviceStateUpdated", d => { lock (states) states.AddRange(d); });
		// The hub is started before any device so no push of their first state is missed.
		await hub.StartAsync();

		await _discovery.StartDeviceAsync("127.0.0.41");
		await _discovery.StartDeviceAsync("127.0.0.42", DeviceFamily.VZ2, "VZ2-UHD", "1.52a");
		await WaitUntilAsync(async () => await IsOnlineAsync("1700041") && await IsOnlineAsync("1700042"), TimeSpan.FromSeconds(30));
		Assert.Equal(("127.0.0.41", true), ((string)(await DeviceAsync("1700041"))["address"], (bool)(await DeviceAsync("1700041"))["isCB"]));
		Assert.Equal(("127.0.0.42", true), ((string)(await DeviceAsync("1700042"))["address"], (bool)(await DeviceAsync("1700042"))["isVZ2"]));

		// Pushes to the hub can lag behind the list, so they get their own wait.
		await WaitUntilAsync(() => Task.FromResult(Pushed(states, "1700041") && Pushed(states, "1700042")), TimeSpan.FromSeconds(10));
		// The expected description is the model and the serial joined by a dash.
		lock (data)
			Assert.Contains(data, d => d.SerialNumber == "1700042" && d.Address == "127.0.0.42" && d.Description == "VZ2-UHD-1700042");
	}

	private static bool Pushed(List<DeviceStateDto> states, string serial)
	{
		lock (states)
			return states.Any(s => s.DeviceId == serial && s.ConnectionState == ConnectionState.Online);
	}

	[Fact]
	public async Task HealthCheckMarksADeviceOfflineAndOnlineAndCleanupRemovesItWhenOfflineTooLong()
	{
		// Gives admin a mail address and turns on health notifications so the offline mail reaches
		// the sink.
		using (var scope = _discovery.Program.CreateScope())
		{
			var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
			var admin = await users.FindByNameAsync("admin");
			(admin.Email, admin.DeviceHealthNotification) = ("admin@lorvirio.test", true);
			await users.UpdateAsync(admin);
		}
		var gone = await _discovery.StartDeviceAsync("127.0.0.43");
		await _discovery.StartDeviceAsync("127.0.0.44");
		await WaitUntilAsync(async () => await IsOnlineAsync("1700043") && await IsOnlineAsync("1700044"), TimeSpan.FromSeconds(30));

		// Stopping, restarting and stopping again covers both transitions before the device stays
		// offline for the cleanup.
		await gone.StopAsync();
		await WaitUntilAsync(async () => !await IsOnlineAsync("1700043"), TimeSpan.FromSeconds(30));
		await gone.StartAsync();
		await WaitUntilAsync(() => IsOnlineAsync("1700043"), TimeSpan.FromSeconds(30));
		await gone.StopAsync();

		// both run five minutes after the start; the cleanup skips the first quarter hour after midnight (UTC)
		var cleanup = DateTime.UtcNow.AddMinutes(5);
		// Example: a test at 23:57 UTC puts the cleanup at 00:02, inside the skipped quarter hour,
		// so the wait is 26 minutes; otherwise it is 6.
		var wait = TimeSpan.FromMinutes(cleanup.Hour == 0 && cleanup.Minute <= 15 ? 26 : 6);
		// Waits for both the removal of the stopped device and at least one received mail.
		await WaitUntilAsync(async () => await DeviceAsync("1700043") == null && _discovery.Smtp.ReceivedEmailCount > 0, wait);
		// the healthy device stays (a poll slowed by the jobs may list it offline for a moment: threshold 6 s)
		await WaitUntilAsync(() => IsOnlineAsync("1700044"), TimeSpan.FromSeconds(30));
		// The sink keeps the raw message text, which is parsed here as MIME.
		var mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(_discovery.Smtp.ReceivedEmail.Single().Data)));
		Assert.Equal("admin@lorvirio.test", mail.To.Mailboxes.Single().Address);
		// Accepts whichever body part the mail carries.
		var body = mail.HtmlBody ?? mail.TextBody;
		Assert.Contains("Devices offline:", body);
		Assert.Contains("1700043", body);
		// Only the offline device is named in the mail.
		Assert.DoesNotContain("1700044", body);
	}
}
