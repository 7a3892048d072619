/*
 * Starts the program once with a data folder prepared beforehand and checks what its daily jobs
 * leave there: old server logs removed by the log job run at start, and backups rotated when the
 * backup job's private Execute is called through reflection. The fixture writes the log files
 * before the program starts and deletes the whole data folder after stopping it.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Tests.Support;
using Xunit;

namespace LorviRio.MgmtTool.Tests.Jobs;

/// <summary>
/// The daily cron jobs of the started program: the log job runs at start (and at 00:05), the backup job at 02:00
/// </summary>
[Collection(ProgramCollection.Name)]
public class DailyJobTests : IClassFixture<DailyJobTests.Program>
{
	public sealed class Program : IAsyncLifetime
	{
		/// <summary>
		/// The names are built relative to today: one log is 31 days old and one is 29 days old,
		/// and "other.log" does not follow the server log pattern. Only the first should go.
		/// </summary>
		public static readonly string[] LogFiles = [$"server{DateTime.Today.AddDays(-31):yyyyMMdd}.log", $"server{DateTime.Today.AddDays(-29):yyyyMMdd}.log", "other.log"];
		public TestProgram Started;

		public async Task InitializeAsync()
		{
			var dataPath = Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dataPath, "logs"));
			foreach (var file in LogFiles)
				File.WriteAllText(Path.Combine(dataPath, "logs", file), "log");
			// A null configuration starts the program with its defaults on this data path.
			Started = await TestProgram.StartAsync(null, dataPath);
		}

		public async Task DisposeAsync()
		{
			await Started.DisposeAsync();
			Directory.Delete(Started.DataPath, true);
		}
	}

	private readonly TestProgram _program;

	public DailyJobTests(Program program) => _program = program.Started;

	[Fact]
	public void DailyLogJobDeletesServerLogsOlderThan30Days()
	{
		var left = Directory.GetFiles(Path.Combine(_program.DataPath, "logs")).Select(Path.GetFileName).ToArray();
		Assert.DoesNotContain(Program.LogFiles[0], left);
		// The folder may hold more, such as today's own log, so this only requires that the 29-day
		// log and other.log are still there.
		Assert.Subset(left.ToHashSet(), Program.LogFiles.Skip(1).ToHashSet());
	}

	[Fact]
	public void BackupJobCopiesTheDatabaseAndKeepsTheNewestSeven()
	{
		var backups = Path.Combine(_program.DataPath, "Backups");
		Directory.CreateDirectory(backups);
		// Seven backups named for days 1 to 7 of one month sort before any backup the job writes
		// now.
		for (var day = 1; day <= 7; day++)
			File.WriteAllText(Path.Combine(backups, $"database_2000010{day}-020000.db"), "");

		// what the job's timer runs at 02:00
		var job = _program.App.Services.GetServices<ICronJob>().OfType<BackupJob>().Single();
		// Execute is a non-public instance method taking no arguments, called here directly
		// instead of waiting for the timer.
		typeof(BackupJob).GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, null);

		var files = Directory.GetFiles(backups).Select(Path.GetFileName).Order().ToArray();
		// The new copy makes eight backups and only the newest seven stay, so the day-1 file is
		// gone and the day-2 file sorts first.
		Assert.Equal(7, files.Length);
		Assert.Equal("database_20000102-020000.db", files[0]);
		// The new backup sorts last. Pooling=False lets the file be released when the connection
		// is disposed, before the folder is deleted.
		using var backup = new SqliteConnection($"Data Source={Path.Combine(backups, files[^1])};Pooling=False");
		backup.Open();
		using var command = new SqliteCommand("SELECT UserName FROM AspNetUsers", backup);
		// The admin user read back shows the file is a real copy of the program's database, not an
		// empty file.
		Assert.Equal("admin", command.ExecuteScalar());
	}
}
