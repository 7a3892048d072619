/*
 * Looks up tenants by id through the unit of work's Tenant repository. ExistsAsync reduces the
 * lookup to a null check, and GetTenant returns the entity itself.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services;

public class TenantDataService : MtBaseService, ITenantDataService
{
    private readonly IUnitOfWork _unitOfWork;

    public TenantDataService(ILogger<TenantDataService> logger, IUnitOfWork unitOfWork) : base(logger)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> ExistsAsync(int tenantId)
    {
        var repoTenant = _unitOfWork.GetRepository<Tenant>();
        var tenant = await repoTenant.GetByIdAsync(tenantId);

        // Example: an id with no row gives null from GetByIdAsync, so the result is false.
        // GetTenant passes that null on to its caller.
        return tenant != null;
    }

    public async Task<Tenant> GetTenant(int tenantId)
    {
        var repoTenant = _unitOfWork.GetRepository<Tenant>();
        var tenant = await repoTenant.GetByIdAsync(tenantId);

        return tenant;
    }
}
