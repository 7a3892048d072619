/*
 * Checks that event-log entries older than the configured 30-day retention are gone after a
 * restart. A first program on a fresh data folder gets one entry 31 days old and one 29 days old
 * through the event queue. A second program started on the same folder must list only the younger
 * one.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using Xunit;

namespace LorviRio.MgmtTool.Tests.EventLogging;

[Collection(ProgramCollection.Name)]
public class EventLogRetentionTests
{
	/// <summary>
	/// Fetches the first page of up to 10 entries every 100 ms until it holds exactly count. After
	/// the 50th try it returns the last page anyway, so the caller's assert reports the mismatch.
	/// </summary>
	private static async Task<JArray> WaitForEntries(TestProgram program, int count)
	{
		for (var i = 0; ; i++)
		{
			var response = await program.Client.PostAsJsonAsync("api/eventlog/page", new { pageSize = 10 });
			var entries = JArray.Parse(await response.Content.ReadAsStringAsync());
			if (entries.Count == count || i == 50)
				return entries;
			await Task.Delay(100);
		}
	}

	[Fact]
	public async Task EntriesOlderThanTheRetentionAreDeletedWhenTheProgramStarts()
	{
		var settings = new { DataRetention = new { EventLogRetentionDays = 30 } };
		// A unique temp folder makes both programs share the same stored data and no other test's.
		var dataPath = Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
		try
		{
			await using (var first = await TestProgram.StartAsync(settings, dataPath))
			{
				await first.LoginAsync();
				foreach (var days in new[] { 31, 29 })
					first.App.Services.GetRequiredService<IEventQueue>().Enqueue(new EventLog
					{
						ExecutionDate = DateTime.UtcNow.AddDays(-days), UserAction = UserAction.Reboot, Trigger = EventTrigger.ScheduledTask, Result = EventResult.Success,
						TriggerInfo = $"{days} days", AffectedDevices = 1, DeviceLogs = [new EventLogDevice { SerialNumber = "SN-R", State = EventResult.Success, TenantId = -1 }]
					});
				// The queue writes asynchronously, so the entries are awaited before the first
				// program stops.
				Assert.Equal(2, (await WaitForEntries(first, 2)).Count);
			}
			// the retention is applied at start and then every hour
			await using var second = await TestProgram.StartAsync(settings, dataPath);
			await second.LoginAsync();
			Assert.Equal("29 days", (string)(await WaitForEntries(second, 1)).Single()["triggerInfo"]);
		}
		finally
		{
			// Removes the folder with its contents even if the test failed.
			Directory.Delete(dataPath, true);
		}
	}
}
