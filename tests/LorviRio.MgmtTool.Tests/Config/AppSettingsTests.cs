/*
 * Checks the settings file in the program's data folder from three angles: what a first start
 * writes, what the settings API lists, and whether a change made through that API reaches both the
 * running program and a later start. The class fixture starts one program with a Hosting.AppName
 * override and shares it with the read-only tests. The change test starts its own programs on a
 * fresh temporary data folder, so it neither sees nor alters the shared one.
 */
using System.Text;
using LorviRio.MgmtTool.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Config;

/// <summary>
/// Data/appsettings.json as the program's start (ConfigHelper) writes it and api/applicationsettings reads and changes it
/// </summary>
[Collection(ProgramCollection.Name)]
public class AppSettingsTests(AppSettingsTests.Fixture fixture) : IClassFixture<AppSettingsTests.Fixture>
{
	/// <summary>
	/// A first start with a platform file (appsettings.linux.json) that names the application
	/// </summary>
	public sealed class Fixture : IAsyncLifetime
	{
		public TestProgram Program { get; private set; }

		public async Task InitializeAsync()
		{
			// Logs the shared client in before any test runs; the settings API test reads through
			// this client.
			Program = await TestProgram.StartAsync(new { Hosting = new { AppName = "Platform name" } });
			await Program.LoginAsync();
		}

		public async Task DisposeAsync() => await Program.DisposeAsync();
	}

	private static JObject ReadFile(TestProgram program) => JObject.Parse(File.ReadAllText(Path.Combine(program.DataPath, "appsettings.json")));

	private static async Task<string> AppName(TestProgram program) =>
		(string)JObject.Parse(await program.Client.GetStringAsync("api/applicationinfo"))["appName"];

	[Fact]
	public void FirstStartWritesDefaultsMergedWithPlatformFileAndRandomSecrets()
	{
		var file = ReadFile(fixture.Program);
		// The secrets are random, so only their length and alphabet are checked: 345 and 100 ASCII
		// letters or digits.
		Assert.Matches("^[A-Za-z0-9]{345}$", (string)file["TokenConfig"]["Secret"]);
		Assert.Matches("^[A-Za-z0-9]{100}$", (string)file["DatabaseConfig"]["Secret"]);
		Assert.Equal("Platform name", (string)file["Hosting"]["AppName"]);
		Assert.Equal(443, (int)file["Hosting"]["HttpsPort"]);
		// kept through the one-time jobs that rewrite the file at a first start
		Assert.Equal(TestProgram.Closed + "/FirmwareVersions3.xml", (string)file["FirmwareManagement"]["ConfigXmlURL"]);
		Assert.Equal("127.255.255.255", (string)file["CommunicationOptions"]["BroadcastIPAddress"]);
		// After its values were merged in, the platform file no longer sits in the data folder.
		Assert.False(File.Exists(Path.Combine(fixture.Program.DataPath, "appsettings.linux.json")));
		// The log file name carries the local date as yyyyMMdd; a non-empty file shows logging
		// reached the data folder.
		Assert.True(new FileInfo(Path.Combine(fixture.Program.DataPath, "logs", $"server{DateTime.Now:yyyyMMdd}.log")).Length > 0);
	}

	[Fact]
	public async Task SettingsListHidesUnmarkedAndLicenceRequiredSettings()
	{
		var groups = JObject.Parse(await fixture.Program.Client.GetStringAsync("api/applicationsettings"))["groups"];
		// Exact group names in exact order; any extra or missing group fails.
		Assert.Equal(["Hosting", "DeviceManagement", "MailServer", "EventLog"], groups.Select(g => (string)g["groupName"]));
		var hostingItems = groups[0]["items"].Select(i => (string)i["propertyName"]).ToList();
		Assert.Contains("Port", hostingItems);
		Assert.DoesNotContain("BindAddress", hostingItems);
	}

	[Fact]
	public async Task ChangedSettingSurvivesReloadAndRestart()
	{
		// A unique folder under the temp path keeps this test's files apart from the fixture's and
		// from other runs.
		var dataPath = Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
		try
		{
			string secret;
			await using (var program = await TestProgram.StartAsync(dataPath: dataPath))
			{
				await program.LoginAsync();
				var hosting = JObject.Parse(await program.Client.GetStringAsync("api/applicationsettings"))["groups"].First(g => (string)g["groupName"] == "Hosting");
				// Only the Hosting group, with its AppName item edited, is sent back in the PUT.
				hosting["items"].First(i => (string)i["propertyName"] == "AppName")["value"] = "Changed name";
				var response = await program.Client.PutAsync("api/applicationsettings",
					new StringContent(new JObject { ["groups"] = new JArray(hosting) }.ToString(), Encoding.UTF8, "application/json"));
				Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

				// Polls up to 50 times, 200 ms apart (about 10 seconds), because the new name may
				// not show at once.
				for (var i = 0; i < 50 && await AppName(program) != "Changed name"; i++)
					await Task.Delay(200);
				Assert.Equal("Changed name", await AppName(program));
				var file = ReadFile(program);
				// Writing the change keeps unrelated sections in the file.
				Assert.NotNull(file["CommunicationOptions"]);
				secret = (string)file["TokenConfig"]["Secret"];
			}

			// The second start passes the override name again on the same folder; the stored
			// "Changed name" must win over it, and the token secret must stay as before.
			await using (var program = await TestProgram.StartAsync(new { Hosting = new { AppName = "Platform name" } }, dataPath))
			{
				Assert.Equal("Changed name", await AppName(program));
				Assert.Equal(secret, (string)ReadFile(program)["TokenConfig"]["Secret"]);
			}
		}
		finally
		{
			// An IOException during cleanup is ignored so a locked file cannot fail a test that
			// already passed.
			try { Directory.Delete(dataPath, true); } catch (IOException) { }
		}
	}
}
