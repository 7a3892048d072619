namespace LorviRio.MgmtTool.Shared.Configuration;

/// <summary>
/// Switches for additional log output
/// </summary>
public class LoggingConfig
{
	public bool MemoryManagement { get; set; }
	public bool HubProcessing { get; set; }
	public bool Rallaren { get; set; }
	public bool StateTransition { get; set; }
}
