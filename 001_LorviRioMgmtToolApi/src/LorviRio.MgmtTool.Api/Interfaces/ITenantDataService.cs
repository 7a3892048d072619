/*
 * Declares tenant lookups by id: an existence check and a fetch of the Tenant record.
 */
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface ITenantDataService
    {
        public Task<bool> ExistsAsync(int tenantId);
        public Task<Tenant> GetTenant(int tenantId);
    }
}
