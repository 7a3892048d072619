using LorviRio.MgmtTool.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Api;

/// <summary>
/// Being in ProgramCollection, this test runs one after another with the other program tests, never
/// in parallel with them.
/// </summary>
[Collection(ProgramCollection.Name)]
public class StartTests
{
	[Fact]
	public async Task ProgramStartsLogsInAndListsDevices()
	{
		// in Development the service provider is validated when it is built (every registration resolvable, scopes kept)
		await using var program = await TestProgram.StartAsync(args: ["--environment", "Development"]);
		await program.LoginAsync();

		var response = await program.Client.GetAsync("api/device/list");
		Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
		// A freshly started program has no devices.
		Assert.Empty(JArray.Parse(await response.Content.ReadAsStringAsync()));
	}
}
