/*
 * Device limits per license level: 50, 200, and -1 for Unlimited.
 */
namespace LorviRio.MgmtTool.Api.Services.Licensing;

public enum LicenseDeviceThreshold
{
    Free = 50,
    Premium = 200,
    Unlimited = -1
}
