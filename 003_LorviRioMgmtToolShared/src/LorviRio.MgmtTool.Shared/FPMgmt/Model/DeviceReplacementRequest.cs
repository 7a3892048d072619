/*
 * The body posted to the device-replacement endpoint, giving the old and new serial numbers and
 * MAC addresses, a reason and customer contact details.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class DeviceReplacementRequest
{
    /// <summary>
    /// FpMgmtHttpClient also uses this value to tag its error log when the request throws.
    /// </summary>
    public int SerialNumberOld { get; set; }
    public int SerialNumberNew { get; set; }
    public string MacAddressOld { get; set; }
    public string MacAddressNew { get; set; }
    public string Reason { get; set; }
    public string CustomerName { get; set; }
    public string CustomerEmail { get; set; }
    public string CustomerPhone { get; set; }
    public string Company { get; set; }
    public string Country { get; set; }
    public string RedirectUrl { get; set; }
}
