/*
 * Deletes server log files older than thirty days, each day at 00:05 local time and once at
 * startup.
 */
using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Jobs;

/// <summary>
/// Daily deletion of old server log files (logs/serverYYYYMMDD.log in the data folder)
/// </summary>
public class DailyLogJob : CronJobBase
{
    private const int MAX_LOG_FILE_AGE_DAYS = 30;
    /// <summary>
    /// Only names with exactly eight digits between "server" and ".log" match, and no other .log
    /// file is ever deleted.
    /// </summary>
    private static readonly Regex LOG_FILE_NAME = new(@"^server([0-9]{8})\.log$");

    protected override string CronInterval => "5 0 * * *";

    protected override bool ExecuteOnStartup => true;

    public DailyLogJob(ILogger<DailyLogJob> logger) : base(logger)
    {
    }

    protected override void Execute()
    {
        var logDirectory = Path.Combine(EnvironmentHelper.DataPath, "logs");
        if (!Directory.Exists(logDirectory))
            return;

        // Stamps are fixed-width yyyyMMdd, so ordinal order equals date order. A file 31 days old
        // is below the limit and is deleted; one exactly 30 days old equals it and stays.
        var limit = DateTime.Today.AddDays(-MAX_LOG_FILE_AGE_DAYS).ToString("yyyyMMdd");
        foreach (var file in Directory.GetFiles(logDirectory, "*.log"))
        {
            var match = LOG_FILE_NAME.Match(Path.GetFileName(file));
            if (match.Success && string.CompareOrdinal(match.Groups[1].Value, limit) < 0)
            {
                File.Delete(file);
                _logger.LogInformation("Log file <{file}> deleted", file);
            }
        }
    }
}
