/*
 * Switches for the three discovery methods, all on by default.
 */
using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class DeviceDiscoveryOptions
{
	public bool Broadcast { get; set; } = true;
	public bool Multicast { get; set; } = true;
	public bool Direct { get; set; } = true;

	/// <summary>
	/// Derived, so it is kept out of the JSON.
	/// </summary>
	[JsonIgnore]
	public bool None => !Broadcast && !Multicast && !Direct;
}
