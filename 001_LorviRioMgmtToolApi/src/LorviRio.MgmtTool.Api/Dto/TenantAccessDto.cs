/*
 * Access level granted for one tenant, given by the tenant's id.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class TenantAccessDto
    {
        public int TenantId { get; set; }

        public TenantAccessLevel AccessLevel { get; set; }
    }
}
