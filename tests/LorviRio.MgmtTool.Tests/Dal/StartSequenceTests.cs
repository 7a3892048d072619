/*
 * Starts the program twice on the same new temporary data folder. After the first start, the job
 * table must list exactly the JobIds of the registered OneTimeJob services, device type CB1 must
 * exist, and user admin must be in the Administrator role with password admin. The second start
 * must leave the row counts of jobs, device types, settings groups, settings and users unchanged,
 * showing that no seeding ran again.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Tests.Support;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Dal;

[Collection(ProgramCollection.Name)]
public class StartSequenceTests
{
	/// <summary>
	/// Counts are taken in a scope of their own; the returned tuple compares by value in the second
	/// start's assertion.
	/// </summary>
	private static (int jobs, int deviceTypes, int groups, int settings, int users) Count(TestProgram program)
	{
		using var scope = program.CreateScope();
		var context = scope.ServiceProvider.GetRequiredService<MgmtToolDbContext>();
		return (context.Jobs.Count(), context.DeviceTypes.Count(), context.DeviceSettingsGroups.Count(), context.DeviceSettings.Count(), context.Users.Count());
	}

	[Fact]
	public async Task FirstStartCreatesSchemaAndRunsEveryJobOnceSecondStartRunsNone()
	{
		var dataPath = Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
		try
		{
			(int, int, int, int, int) first;
			await using (var program = await TestProgram.StartAsync(dataPath: dataPath))
			{
				using var scope = program.CreateScope();
				var jobIds = scope.ServiceProvider.GetServices<OneTimeJob>().Select(j => j.JobId).ToList();
				var context = scope.ServiceProvider.GetRequiredService<MgmtToolDbContext>();
				// Both id lists are sorted, so only their contents must match, not their order.
				Assert.Equal(jobIds.OrderBy(x => x), context.Jobs.Select(j => j.Guid).ToList().OrderBy(x => x));
				Assert.Contains(context.DeviceTypes, t => t.Type == "CB1");

				var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
				var admin = await userManager.FindByNameAsync("admin");
				Assert.True(await userManager.IsInRoleAsync(admin, "Administrator"));
				Assert.True(await userManager.CheckPasswordAsync(admin, "admin"));
				first = Count(program);
			}

			await using (var program = await TestProgram.StartAsync(dataPath: dataPath))
			{
				Assert.Equal(first, Count(program));
			}
		}
		finally
		{
			// Cleanup errors from a locked file are ignored so they cannot fail a test that
			// already passed.
			try { Directory.Delete(dataPath, true); } catch (IOException) { }
		}
	}
}
