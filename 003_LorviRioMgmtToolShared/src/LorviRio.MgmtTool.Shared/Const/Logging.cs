/*
 * Holds log message fragments whose braces are structured-logging placeholders for a device's
 * serial or address.
 */
namespace LorviRio.MgmtTool.Shared.Const;

public static class Logging
{
	public const string DEVICE_FORMAT_SERIAL = "/S={serial}";
	public const string DEVICE_FORMAT_IP = "/IP={address}";
}
