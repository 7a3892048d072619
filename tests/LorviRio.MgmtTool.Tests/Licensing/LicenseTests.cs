using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Tests.Support;
using LorviRio.StandIns;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Licensing;

/// <summary>
/// Licence and feature-pack jobs of the started program with the FPMgmt stand-in (which refuses every licence and
/// feature-pack request) and no vendor key
/// </summary>
[Collection(ProgramCollection.Name)]
public class LicenseTests(LicenseTests.Fixture fixture) : IClassFixture<LicenseTests.Fixture>
{
	/// <summary>
	/// The FPMgmt stand-in, a CB stand-in and the program pointed at both (the CB added by address), shared by the tests
	/// </summary>
	public sealed class Fixture : IAsyncLifetime
	{
		/// <summary>
		/// GUID in "N" format gives a folder name unique to this fixture; DisposeAsync deletes it
		/// recursively.
		/// </summary>
		private readonly string _fpMgmtRoot = Path.Combine(Path.GetTempPath(), "fpmgmt-" + Guid.NewGuid().ToString("N"));
		private WebApplication _fpMgmt;
		private DeviceStandIn _cb;
		public TestProgram Program { get; private set; }

		public async Task InitializeAsync()
		{
			// The same URL binds the FPMgmt app and becomes FeaturePack.ManagementServiceURL, so
			// the program's licence calls reach that app.
			var url = $"http://127.0.0.1:{TestProgram.FreePort()}";
			_fpMgmt = FpMgmtStandIn.Create(["--urls", url, "--Root", _fpMgmtRoot]);
			// Awaited so the FPMgmt app is listening before the program is configured to call it.
			await _fpMgmt.StartAsync();
			_cb = await DeviceStandIn.StartAsync(new DeviceStandInOptions { Address = "127.0.0.161", Serial = CBSerial, Port = TestProgram.FreePort(), SecurePort = TestProgram.FreePort(), VZPort = 0 });
			// The CB's own ports go into the RallaRenCommunicator settings so the program can
			// reach the CB added below.
			Program = await TestProgram.StartAsync(new
			{
				FeaturePack = new { ManagementServiceURL = url },
				RallaRenCommunicator = new { CBWebSocketPort = _cb.Options.Port, CBWebSocketSecurePort = _cb.Options.SecurePort }
			});
			await Program.LoginAsync();
			var added = await Program.Client.PostAsJsonAsync("api/device", new { address = _cb.Options.Address, password = _cb.State.Password });
			// The response body is the failure message, so a refused add shows its reason.
			Assert.True(added.StatusCode == HttpStatusCode.Created, await added.Content.ReadAsStringAsync());
		}

		public async Task DisposeAsync()
		{
			// Disposal runs in reverse start order; the root folder is deleted only after the
			// FPMgmt app is gone.
			await Program.DisposeAsync();
			await _cb.DisposeAsync();
			await _fpMgmt.DisposeAsync();
			Directory.Delete(_fpMgmtRoot, true);
		}
	}

	/// <summary>
	/// The CB's serial is also its device id in the feature-pack requests.
	/// </summary>
	private const string CBSerial = "1600161";

	private readonly TestProgram _program = fixture.Program;

	// a licence for this machine that would be valid but for its signature (no vendor key exists)
	private static string UnsignedLicense() => JsonConvert.SerializeObject(new
	{
		Key = "LIC-1",
		Data = JsonConvert.SerializeObject(new LicenseBundle { HardwareId = HardwareUtils.GetHardwareId(), LicenseKey = "LIC-1", Type = LicenseType.Unlimited, Status = LicenseStatus.Active, ValidUntil = DateTime.UtcNow.AddYears(1) }),
		Signature = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(new byte[240]).ToArray())
	});

	private async Task<JObject> LicenseState()
	{
		var response = await _program.Client.GetAsync("api/applicationinfo");
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		return JObject.Parse(await response.Content.ReadAsStringAsync());
	}

	/// <summary>
	/// Unlicensed means status Disabled, type Free and no key; enums arrive as JSON numbers, hence
	/// the int casts.
	/// </summary>
	private async Task AssertUnlicensed()
	{
		var license = (await LicenseState())["license"];
		Assert.Equal((int)LicenseStatus.Disabled, (int)license["status"]);
		Assert.Equal((int)LicenseType.Free, (int)license["type"]);
		// Casting a null or absent token to string gives null, so both count as no key.
		Assert.Null((string)license["key"]);
	}

	/// <summary>
	/// The scope is disposed on return, after ToList has materialised the rows.
	/// </summary>
	private async Task<List<ApplicationLicense>> StoredLicenses()
	{
		using var scope = _program.CreateScope();
		return (await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().GetRepository<ApplicationLicense>().GetAllAsync(true)).ToList();
	}

	/// <summary>
	/// Field "file" with a file name, as a browser upload sends it.
	/// </summary>
	private async Task<HttpResponseMessage> Upload(string content) =>
		await _program.Client.PostAsync("api/license/upload", new MultipartFormDataContent { { new StringContent(content), "file", "license.json" } });

	[Fact]
	public async Task CheckAndApplicationInfoReportTheUnlicensedState()
	{
		// Check answers OK even though the server refuses, and the state stays unlicensed.
		Assert.Equal(HttpStatusCode.OK, (await _program.Client.PostAsync("api/license/check", null)).StatusCode);
		await AssertUnlicensed();
		Assert.Equal(HardwareUtils.GetHardwareId(), (string)(await LicenseState())["hardwareId"]);
	}

	[Fact]
	public async Task DemoLicenseIsRefusedByTheLicenseServer()
	{
		// A refusal answers with the body "false" rather than an error status.
		var response = await _program.Client.PostAsJsonAsync("api/license/request-demo-license", new { name = "A", email = "a@test.local", companyName = "C", licenseType = LicenseType.Premium });
		Assert.Equal("false", await response.Content.ReadAsStringAsync());
		Assert.Empty(await StoredLicenses());
		await AssertUnlicensed();
	}

	[Fact]
	public async Task UnverifiedUploadIsRefusedAndChangesNothing()
	{
		// The signature cannot be verified without a vendor key, so the upload is rejected before
		// anything is stored.
		var response = await Upload(UnsignedLicense());
		Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
		Assert.Empty(await StoredLicenses());
		await AssertUnlicensed();
	}

	/// <summary>
	/// One input is not JSON and the other is JSON without licence fields.
	/// </summary>
	[Theory]
	[InlineData("no licence")]
	[InlineData("{\"name\":\"no licence\"}")]
	public async Task UploadOfNoLicenseIsRefused(string content)
	{
		Assert.Equal(HttpStatusCode.BadRequest, (await Upload(content)).StatusCode);
		Assert.Empty(await StoredLicenses());
	}

	[Fact]
	public async Task StoredUnverifiedLicenseLeavesTheStateUnlicensedAndTransferIsRefused()
	{
		// Stores the licence directly, bypassing the verifying upload.
		var license = JsonConvert.DeserializeObject<ApplicationLicense>(UnsignedLicense());
		using (var scope = _program.CreateScope())
		{
			var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			unitOfWork.GetRepository<ApplicationLicense>().Insert(license);
			await unitOfWork.SaveChangesAsync();
		}

		// Check finds the stored licence, but verification fails, so the state stays unlicensed.
		await _program.Client.PostAsync("api/license/check", null);
		await AssertUnlicensed();

		var response = await _program.Client.PostAsJsonAsync("api/license/transfer", new { targetHardwareId = "0123456789ABCDEF" });
		Assert.Equal("false", await response.Content.ReadAsStringAsync());
		// A refused transfer leaves the stored row in place.
		Assert.Single(await StoredLicenses());
		await AssertUnlicensed();

		// Removes the row, since other tests assert an empty table and test order is not fixed.
		using (var scope = _program.CreateScope())
			await scope.ServiceProvider.GetRequiredService<ILicenseService>().RemoveLicenseFromDB();
	}

	[Fact]
	public async Task FeaturePacksOfADeviceAreRefusedByTheLicenseServer()
	{
		// The bulk call reports a refusal as an empty list with status OK.
		var response = await _program.Client.PostAsJsonAsync("api/device/featurepacks", new { deviceIds = new[] { CBSerial } });
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Empty(JArray.Parse(await response.Content.ReadAsStringAsync()));

		// The single-device call reports the same refusal as 400 with ActionFailed.
		response = await _program.Client.GetAsync($"api/device/{CBSerial}/featurepacks");
		Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
		Assert.Equal((int)ApiResponseCode.ActionFailed, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["code"]);
	}
}
