/*
 * Lists socket security modes, each with a Description display label. None is the zero value, so
 * an unset option reads as None.
 */
using System.ComponentModel;

namespace LorviRio.MgmtTool.Dal.Shared.Enums;

public enum SecureSocketOption
{
	[Description("None")]
	None,

	[Description("Auto")]
	Auto,

	[Description("SSL/TLS on connect")]
	SslOnConnect,

	[Description("STARTTLS")]
	StartTls,

	[Description("STARTTLS if available")]
	StartTlsWhenAvailable
}
