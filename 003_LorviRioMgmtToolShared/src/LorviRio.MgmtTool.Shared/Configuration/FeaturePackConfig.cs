/*
 * Feature-pack section: the management service address and an activation switch that is off by
 * default.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public class FeaturePackConfig
{
	public string ManagementServiceURL { get; set; } = "https://fpmgmt.lorvirio.com/";
	public bool CBPFPActivation { get; set; }
}
