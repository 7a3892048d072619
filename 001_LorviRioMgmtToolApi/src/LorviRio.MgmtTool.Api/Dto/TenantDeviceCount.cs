/*
 * Number of devices that belong to a tenant, given by tenant id.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TenantDeviceCount
    {
        public int TenantId { get; set; }

        public int DeviceCount { get; set; }
    }
}
