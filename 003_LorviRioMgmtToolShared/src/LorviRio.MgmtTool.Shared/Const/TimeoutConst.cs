namespace LorviRio.MgmtTool.Shared.Const;

/// <summary>
/// A reboot may thus take up to 2 × 180 = 360 seconds.
/// </summary>
public static class TimeoutConst
{
	/// <summary>
	/// Seconds a device may take to go offline, and again to come back online, on a reboot
	/// </summary>
	public const int REBOOT_TIMEOUT_SECONDS = 180;

	/// <summary>
	/// Seconds an action may take that ends with the device shutting down (e.g. restoring settings)
	/// </summary>
	public const int SHUTDOWN_TIMEOUT_SECONDS = 300;
}
