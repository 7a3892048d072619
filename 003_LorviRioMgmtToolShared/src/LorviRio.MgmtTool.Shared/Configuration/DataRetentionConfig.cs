namespace LorviRio.MgmtTool.Shared.Configuration;

public class DataRetentionConfig
{
	/// <summary>
	/// Settings backups kept per device; 0 or less: all
	/// </summary>
	public int MaxBackupFileCount { get; set; } = 10;
}
