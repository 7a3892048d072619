/*
 * Holds a license payload of three strings, key, data and signature, all null until set.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ServiceLicense
{
    public string Key { get; set; }
    public string Data { get; set; }
    public string Signature { get; set; }
}
