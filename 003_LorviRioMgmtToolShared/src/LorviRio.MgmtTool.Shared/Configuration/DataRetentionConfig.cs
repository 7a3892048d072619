namespace LorviRio.MgmtTool.Shared.Configuration;

public class DataRetentionConfig
{
	/// <summary>
	/// Settings backups kept per device; 0 or less: all
	/// </summary>
	public int MaxBackupFileCount { get; set; } = 10;

	/// <summary>
	/// Days an event-log entry is kept; 0 or less: all
	/// </summary>
	public int EventLogRetentionDays { get; set; } = 365;
}
