/*
 * Copies the SQLite database into a backup folder every night at 02:00 local time and keeps the
 * seven newest copies. Nothing is done for other storage types or while a migration source is
 * configured.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Jobs;

/// <summary>
/// Daily backup of the SQLite database into the data folder (SQL Server databases are backed up by their server)
/// </summary>
public class BackupJob : CronJobBase
{
    private const int MAX_BACKUP_COUNT = 7;
    private const string BACKUP_FILE_PREFIX = "database_";
    private readonly IOptionsMonitor<ConnectionStringsConfig> _connectionStrings;

    protected override string CronInterval => "0 2 * * *";

    public static string BackupDirectory => Path.Combine(EnvironmentHelper.DataPath, "Backups");

    public BackupJob(ILogger<BackupJob> logger, IOptionsMonitor<ConnectionStringsConfig> connectionStrings) : base(logger)
    {
        _connectionStrings = connectionStrings;
    }

    protected override void Execute()
    {
        var config = _connectionStrings.CurrentValue;
        if (config.StorageType != StorageType.SQLite || !string.IsNullOrEmpty(config.MigrationSource))
            return;

        Directory.CreateDirectory(BackupDirectory);
        // The yyyyMMdd-HHmmss stamp makes name order equal time order, which the cleanup below
        // relies on.
        var backupFile = Path.Combine(BackupDirectory, $"{BACKUP_FILE_PREFIX}{DateTime.Now:yyyyMMdd-HHmmss}.db");
        using (var source = new SqliteConnection(config.Default))
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backupFile, Pooling = false }.ToString()))
        {
            source.Open();
            // Uses SQLite's online backup, so the source database can stay in use during the copy.
            source.BackupDatabase(target);
        }
        _logger.LogInformation("Database backup written to <{file}>", backupFile);

        // Sorted newest first by name, and everything after the first seven is deleted; with eight
        // backups the oldest one goes.
        foreach (var oldBackup in Directory.GetFiles(BackupDirectory, BACKUP_FILE_PREFIX + "*.db").OrderByDescending(f => f).Skip(MAX_BACKUP_COUNT))
        {
            File.Delete(oldBackup);
            _logger.LogInformation("Database backup <{file}> deleted", oldBackup);
        }
    }
}
