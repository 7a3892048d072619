/*
 * The body posted to the trial-license endpoint with contact details and the hardware id;
 * ContactName appears in the exception log.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ServiceLicenseRequest
{
    public string ContactName { get; set; }
    public string ContactEmail { get; set; }
    public string CompanyName { get; set; }
    public string HardwareId { get; set; }
    public ServiceType ServiceType { get; set; }
    public int LicenseType { get; set; }
}
