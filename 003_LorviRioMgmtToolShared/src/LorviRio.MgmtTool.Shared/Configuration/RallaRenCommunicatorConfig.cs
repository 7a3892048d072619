namespace LorviRio.MgmtTool.Shared.Configuration;

public class RallaRenCommunicatorConfig
{
	public int DefaultTimeout { get; set; } = 5000;

	public int CleanupCycleSeconds { get; set; } = 60;
	public int AllowedInactivitySeconds { get; set; } = 300;
	public int DownloadChunkSize { get; set; } = 16384;
}
