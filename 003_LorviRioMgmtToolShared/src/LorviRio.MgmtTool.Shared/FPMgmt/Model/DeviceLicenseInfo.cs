/*
 * Key strings returned by the license-info lookup for one device.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class DeviceLicenseInfo
{
    public string FeaturepackKey { get; set; }
    public string FeaturepackResetKey { get; set; }
    public string WarrantypackKey { get; set; }
}
