/*
 * The body posted to the renew endpoint; LicenseKey also appears in its failure log.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ServiceLicenseRenewRequest
{
    public string HardwareId { get; set; }
    public string LicenseKey { get; set; }
    public ServiceType ServiceType { get; set; }
}
