/*
 * Lists the email provider choices. Each Description holds the display label, and Default is shown
 * as "Auto".
 */
using System.ComponentModel;

namespace LorviRio.MgmtTool.Dal.Shared.Enums;

public enum EmailProviderType
{
	[Description("Auto")]
	Default,

	[Description("SMTP")]
	Smtp,

	[Description("SendGrid")]
	SendGrid,

	[Description("Microsoft Graph")]
	MicrosoftGraph
}
