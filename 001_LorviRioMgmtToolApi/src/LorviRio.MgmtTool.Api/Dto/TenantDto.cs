/*
 * Tenant with its id, its name and its number of devices.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TenantDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int DeviceCount { get; set; }
    }
}
