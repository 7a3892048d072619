/*
 * Exercises application-level endpoints of one TestProgram that every test in the class shares
 * through the Started fixture. The fixture also starts an SMTP sink on a random loopback port and
 * points the program's mail settings at it. Because the program is shared, changes written by one
 * test, such as the app name, the mail port, the admin's email or raw device rows, stay in place
 * for the tests that run after it. Responses pass through Json, which asserts success with the
 * URI, status and body as the message. Settings tests fetch the whole settings document, edit
 * items in place and send it back through Body.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Api;

/// <summary>
/// Application info and settings, test mail, system checks, monitoring and testing endpoints of one started program
/// </summary>
[Collection(ProgramCollection.Name)]
public class ApplicationEndpointTests : IClassFixture<ApplicationEndpointTests.Started>
{
	private readonly SimpleSmtpServer _smtp;
	private readonly TestProgram _program;
	private readonly string _token;

	/// <summary>
	/// Copies the fixture's sink, program and login token into fields for each test instance.
	/// </summary>
	public ApplicationEndpointTests(Started started) => (_smtp, _program, _token) = (started.Smtp, started.Program, started.Token);

	/// <summary>
	/// The program with its mail going to an SMTP sink, shared by the tests
	/// </summary>
	public class Started : IAsyncLifetime
	{
		public SimpleSmtpServer Smtp { get; private set; }
		public TestProgram Program { get; private set; }
		public string Token { get; private set; }

		public async Task InitializeAsync()
		{
			// The sink is built first because the program's MailPort setting is read back from the
			// port it picked.
			Smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
			// The hosting domain given here is the value the system check later reports.
			Program = await TestProgram.StartAsync(new
			{
				MailServer = new { MailPort = Smtp.Configuration.Port, UseAuthentication = false },
				Hosting = new { HostingDomain = "http://127.0.0.1:5000" }
			});
			Token = await Program.LoginAsync();
		}

		public async Task DisposeAsync()
		{
			// The program is stopped before the SMTP sink it sends to.
			await Program.DisposeAsync();
			Smtp.Dispose();
		}
	}

	private HttpClient Client => _program.Client;

	private static async Task<JToken> Json(HttpResponseMessage response)
	{
		var body = await response.Content.ReadAsStringAsync();
		Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage.RequestUri}: {response.StatusCode} {body}");
		return JToken.Parse(body);
	}

	[Fact]
	public async Task ApplicationInfoIsAnonymousAndTellsSettingsAndLicence()
	{
		// A client without a token, so a success proves the endpoint needs no login.
		using var anonymous = new HttpClient { BaseAddress = new Uri(_program.Url) };
		var info = await Json(await anonymous.GetAsync("api/applicationinfo"));
		Assert.Equal(1, (int)info["emailProviderType"]); // Smtp
		Assert.True((bool)info["managementHubEnabled"]);
		Assert.False(string.IsNullOrEmpty((string)info["hardwareId"]));
		Assert.Equal(0, (int)info["license"]["status"]); // no licence: Disabled
	}

	[Fact]
	public async Task ApplicationSettingsAreWrittenAndABadValueRefused()
	{
		var settings = await Json(await Client.GetAsync("api/applicationsettings"));
		// Item finds one entry by group and property name in the current settings document;
		// because it reads the captured settings variable, it sees the newly fetched document
		// after settings is reassigned, and editing its value changes the document sent by the
		// next PUT.
		JToken Item(string group, string name) => settings["groups"].First(g => (string)g["groupName"] == group)["items"].First(i => (string)i["propertyName"] == name);

		Item("Hosting", "AppName")["value"] = "Renamed tool";
		// The PUT answers with the applied settings, whose appName carries the new value.
		Assert.Equal("Renamed tool", (string)(await Json(await Client.PutAsync("api/applicationsettings", Body(settings))))["appName"]);

		// An empty mail server host must be refused with 400.
		Item("MailServer", "MailServer")["value"] = "";
		var refused = await Client.PutAsync("api/applicationsettings", Body(settings));
		Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

		var file = JObject.Parse(File.ReadAllText(Path.Combine(_program.DataPath, "appsettings.json")));
		Assert.Equal("Renamed tool", (string)file["Hosting"]["AppName"]);
		Assert.Equal("127.0.0.1", (string)file["MailServer"]["MailServer"]);
		// Fetching the settings again shows that the stored rename is still served.
		settings = await Json(await Client.GetAsync("api/applicationsettings"));
		Assert.Equal("Renamed tool", (string)Item("Hosting", "AppName")["value"]);
	}

	[Fact]
	public async Task TestMailReachesTheSmtpSinkAndFailsWithWrongSettings()
	{
		// The test mail goes to the admin user's address, so an address is set directly through
		// UserManager in a scope of the program's services.
		using (var scope = _program.CreateScope())
		{
			var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
			var admin = await users.FindByNameAsync("admin");
			admin.Email = "admin@test.local";
			await users.UpdateAsync(admin);
		}

		// The trigger reports its outcome in the body's success flag, which is checked separately
		// from the HTTP status.
		var result = await Json(await Client.PostAsJsonAsync("api/applicationsettings/trigger", new { action = 0 }));
		Assert.True((bool)result["success"], result.ToString());
		// Exactly one mail must have reached the sink, addressed to the admin's new address.
		var mail = Assert.Single(_smtp.ReceivedEmail);
		Assert.Equal("admin@test.local", mail.ToAddresses.Single().Address);
		Assert.Equal("vSolution Link Pro - Test", mail.Headers["Subject"]);

		// the user points the mail port at a closed port: the test mail fails once the settings are reloaded
		var settings = await Json(await Client.GetAsync("api/applicationsettings"));
		// Points the mail port at port 1; the item value is written as a number.
		settings["groups"].First(g => (string)g["groupName"] == "MailServer")["items"].First(i => (string)i["propertyName"] == "MailPort")["value"] = 1;
		await Json(await Client.PutAsync("api/applicationsettings", Body(settings)));
		var received = 0;
		// The new settings may take effect only after a delay, so the trigger is repeated every
		// 200 ms, up to 50 times, while it still succeeds. received records the sink's count just
		// before each attempt.
		for (var i = 0; i < 50 && (bool)result["success"]; i++)
		{
			await Task.Delay(200);
			received = _smtp.ReceivedEmailCount;
			result = await Json(await Client.PostAsJsonAsync("api/applicationsettings/trigger", new { action = 0 }));
		}
		Assert.False((bool)result["success"]);
		Assert.Equal("EmailSendError", (string)result["messageKey"]);
		// The count taken before the failing attempt equals the final count, so the failing
		// attempt delivered nothing.
		Assert.Equal(received, _smtp.ReceivedEmailCount);
	}

	[Fact]
	public async Task SystemCheckTriggerPushesTheResultAndResetRenewsTheCertificate()
	{
		// Results are pushed on the hub's thread; the blocking queue hands them over to the test
		// thread.
		var pushes = new System.Collections.Concurrent.BlockingCollection<JObject>();
		await using var hub = new HubConnectionBuilder()
			.WithUrl(_program.Url + "/signalr/devicedata", o => o.AccessTokenProvider = () => Task.FromResult(_token))
			.Build();
		hub.On<JsonElement>("OnSystemCheckExecuted", dto => pushes.Add(JObject.Parse(dto.GetRawText())));
		await hub.StartAsync();

		// Returns the first pushed result executed at or after the given time and discards older
		// ones, waiting up to 20 s for each. This keeps the reset's result apart from the earlier
		// trigger's result.
		JObject NextPush(DateTime after)
		{
			while (pushes.TryTake(out var push, TimeSpan.FromSeconds(20)))
				if ((DateTime)push["executionTime"] >= after)
					return push;
			throw new TimeoutException("no system-check result pushed");
		}

		// Taken before the request, so the result of this trigger is not older than this time.
		var triggeredAt = DateTime.UtcNow;
		Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync("api/systemcheck/trigger", null)).StatusCode);
		var check = NextPush(triggeredAt).ToString();
		Assert.Contains("Hosting domain", check);
		Assert.Contains("http://127.0.0.1:5000", check);

		// reset: a new development certificate for the machine's address, which becomes the hosting domain
		var before = DevCertificateThumbprints();
		CertificateHelper.EnsureDevCertificateExistence(new SimpleLogger(NullLogger.Instance), "127.0.0.1", true);
		try
		{
			triggeredAt = DateTime.UtcNow;
			// The reset reports its outcome in the body's success flag.
			var result = await Json(await Client.PostAsJsonAsync("api/systemcheck/execute", new { action = 1 }));
			Assert.True((bool)result["success"], result.ToString());
			var certificate = CertificateHelper.ValidateCertificate();
			Assert.True(certificate.IsValid);
			// After the reset, the certificate's CN is no longer 127.0.0.1. That CN becomes the
			// host of HostingDomain in the settings file and in the next pushed check, on port
			// 5000 as before.
			Assert.NotEqual("127.0.0.1", certificate.CN);
			var file = JObject.Parse(File.ReadAllText(Path.Combine(_program.DataPath, "appsettings.json")));
			Assert.Equal($"http://{certificate.CN}:5000", (string)file["Hosting"]["HostingDomain"]);
			Assert.Contains($"http://{certificate.CN}:5000", NextPush(triggeredAt).ToString());
		}
		finally
		{
			// Runs even when an assertion failed, removing each certificate that was not in the
			// store before.
			using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			foreach (var created in store.Certificates.Where(c => !before.Contains(c.Thumbprint)).ToList())
				store.Remove(created);
		}
	}

	[Fact]
	public async Task MonitoringCollectsLogsAClientLineAndDownloadsTheLog()
	{
		using var anonymous = new HttpClient { BaseAddress = new Uri(_program.Url) };
		// Without a token the monitoring endpoints answer 401; with the program's logged-in client
		// they answer 200.
		Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/monitoring/gc")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("api/monitoring/gc")).StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/monitoring/download")).StatusCode);

		// A GUID makes the line unique, so finding it in the log cannot match a line written
		// earlier.
		var line = "client line " + Guid.NewGuid();
		// logLevel 3 shows up as [WRN] in the log file, after the controller's category, the user
		// name and the caller's address, as the assertion below expects.
		Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/monitoring/log", new { message = line, logLevel = 3 })).StatusCode);
		// A blank message is refused with 400.
		Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync("api/monitoring/log", new { message = " " })).StatusCode);

		var current = await Client.GetAsync("api/monitoring/download");
		Assert.Equal("text/plain", current.Content.Headers.ContentType.MediaType);
		Assert.Contains($"[WRN] LorviRio.MgmtTool.Api.Controllers.MonitoringController: admin|127.0.0.1|{line}", await current.Content.ReadAsStringAsync());

		// all=true returns a zip archive; exactly one entry, named after today's date, is
		// expected.
		var all = await Client.GetAsync("api/monitoring/download?all=true");
		Assert.Equal("application/zip", all.Content.Headers.ContentType.MediaType);
		using var zip = new ZipArchive(await all.Content.ReadAsStreamAsync());
		var entry = Assert.Single(zip.Entries);
		Assert.Equal($"server{DateTime.Today:yyyyMMdd}.log", entry.Name);
		Assert.Contains(line, new StreamReader(entry.Open()).ReadToEnd());
	}

	[Fact]
	public async Task CacheRefreshLoadsDevicesWrittenBehindTheCache()
	{
		// Rows written with raw SQL go around the program's cache; the device type id is taken
		// from the smallest existing DeviceTypes id.
		using (var scope = _program.CreateScope())
		{
			scope.ServiceProvider.GetRequiredService<MgmtToolDbContext>().Database.ExecuteSqlRaw(
				"INSERT INTO DeviceMeta (SerialNumber, TenantId, CreatedAt) VALUES ('RAW1', 1, '2024-01-01');" +
				"INSERT INTO Devices (SerialNumber, DeviceTypeId, VZConnected, PresentationMode, EthernetMode, Description, MirroringOn, UseSSL, IsRaucSupported, IsMgmtHubDevice, ConcurrencyToken, CreatedAt) " +
				"SELECT 'RAW1', MIN(Id), 0, 0, 0, 'raw device', 0, 0, 0, 0, '00000000-0000-0000-0000-000000000001', '2024-01-01' FROM DeviceTypes");
		}
		// The list is served from the cache, so the new row is not listed yet.
		Assert.Empty(await Json(await Client.GetAsync("api/device/list")));

		Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync("api/testing/cache/refresh", null)).StatusCode);
		// After the cache refresh, the raw row is the only listed device.
		Assert.Equal("RAW1", (string)Assert.Single(await Json(await Client.GetAsync("api/device/list")))["serialNumber"]);
	}

	/// <summary>
	/// Wraps a JToken as UTF-8 JSON content for the settings PUTs.
	/// </summary>
	private static StringContent Body(JToken json) => new(json.ToString(), System.Text.Encoding.UTF8, "application/json");

	private static HashSet<string> DevCertificateThumbprints()
	{
		using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		store.Open(OpenFlags.ReadOnly);
		return store.Certificates.Select(c => c.Thumbprint).ToHashSet();
	}
}
