using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Support;

/// <summary>
/// Tests that start the program run one after another (the program keeps static state).
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProgramCollection
{
	public const string Name = "Program";
}

/// <summary>
/// The program itself (Program.CreateWebApiApplication) started on a free loopback port with a fresh data folder.
/// Its settings come the way the program takes them: appsettings.linux.json in the data folder, merged at start.
/// Every outside host is pointed at a closed loopback port unless the test's settings name a stand-in.
/// </summary>
public sealed class TestProgram : IAsyncDisposable
{
	public const string Closed = "http://127.0.0.1:1";

	public WebApplication App { get; private set; }
	public string DataPath { get; private set; }
	public string Url { get; private set; }
	public HttpClient Client { get; private set; }
	private bool _ownsDataPath;

	/// <summary>
	/// The port is free when returned but not held. The listener is stopped so the caller can bind
	/// it, and another process could take it first.
	/// </summary>
	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <param name="settings">Settings merged over the loopback defaults (anonymous object or JObject, as appsettings.json)</param>
	/// <param name="args">More command line arguments</param>
	/// <param name="dataPath">A data folder to start on (kept at the end), or null for a new one (deleted at the end)</param>
	public static async Task<TestProgram> StartAsync(object settings = null, string dataPath = null, params string[] args)
	{
		var port = FreePort();
		var ownsDataPath = dataPath == null;
		// A new folder per start, so runs never share a database or settings.
		dataPath ??= Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dataPath);

		var json = JObject.FromObject(new
		{
			Hosting = new { BindAddress = "127.0.0.1", Port = port },
			DeviceManagement = new { UseManagementHub = true, DeviceDiscoveryEnabled = false, WakeOnLanAddress = "127.0.0.1" },
			CommunicationOptions = new { BroadcastIPAddress = "127.255.255.255", MulticastIPAddress = "127.0.0.1", InterfaceIPAddress = "127.0.0.1", DhcpServerPort = 0 },
			FeaturePack = new { ManagementServiceURL = Closed },
			FirmwareManagement = new { ConfigXmlURL = Closed + "/FirmwareVersions3.xml" },
			Maintenance = new { UpdateInfoURL = Closed + "/UpdateInfo.xml" },
			MailServer = new { ProviderType = "Smtp", MailServer = "127.0.0.1", MailPort = 1, ConnectionSecurity = "None", Sender = "lorvirio@test.local", SendGridHost = Closed, SendGridStatusURL = Closed },
		});
		if (settings != null)
			json.Merge(settings as JObject ?? JObject.FromObject(settings), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
		// the one-time job UpdateConfigXmlUrl sets ConfigXmlURL to this at a first start
		json["FirmwareManagement"]["UpdatedConfigXmlURL"] ??= json["FirmwareManagement"]["ConfigXmlURL"];
		// Written before CreateWebApiApplication, which reads it at start.
		File.WriteAllText(Path.Combine(dataPath, "appsettings.linux.json"), json.ToString());

		var program = new TestProgram { DataPath = dataPath, _ownsDataPath = ownsDataPath };
		program.App = Program.CreateWebApiApplication(["--DataPath", dataPath, "--environment", "Production", .. args]); // the environment stays for later starts
		await program.App.StartAsync();
		// on a data folder started before, the port of its appsettings.json wins over the one given here
		program.Url = program.App.Urls.First();
		program.Client = new HttpClient { BaseAddress = new Uri(program.Url) };
		return program;
	}

	/// <summary>
	/// Logs in through POST api/auth/login and lets the client send the access token
	/// </summary>
	public async Task<string> LoginAsync(string userName = "admin", string password = "admin")
	{
		var response = await Client.PostAsJsonAsync("api/auth/login", new { userName, password });
		response.EnsureSuccessStatusCode();
		// Throws if the response has no accessToken.
		var token = JObject.Parse(await response.Content.ReadAsStringAsync())["accessToken"]!.ToString();
		Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
		return token;
	}

	public IServiceScope CreateScope() => App.Services.CreateScope();

	public async ValueTask DisposeAsync()
	{
		Client?.Dispose();
		if (App != null)
		{
			// Stopped before disposal so hosted services end first.
			await App.StopAsync();
			await App.DisposeAsync();
		}
		if (_ownsDataPath)
			try { Directory.Delete(DataPath, true); } catch (IOException) { }
	}
}
