/*
 * The body posted to the transfer endpoint; both ids appear in every transfer log message.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ServiceLicenseTransferRequest
{
    public string SourceHardwareId { get; set; }
    public string TargetHardwareId { get; set; }
}
