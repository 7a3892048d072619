/*
 * Event-log section with one labelled switch for logging state transitions, off by default.
 */
using LorviRio.MgmtTool.Dal.Shared.Attributes;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class EventLogConfig
{
	[AppSetting("Log state transitions")]
	public bool LogStateTransitions { get; set; }
}
