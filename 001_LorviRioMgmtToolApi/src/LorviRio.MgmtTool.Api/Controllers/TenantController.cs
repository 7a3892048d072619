using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Reflection;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Tenant CRUD. Without OrganizationManagement, reads and updates are limited to VisibleTenantIds.
/// </summary>
[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class TenantController : MtBaseController
{
    private readonly IMapper _mapper;
    private readonly IDeviceService _deviceService;
    private readonly ITenantService _tenantService;

    private readonly IUnitOfWork _unitOfWork;

    private readonly RoleManager<ApplicationRole> _roleManager;

    public TenantController(IMapper mapper, IDeviceService deviceService, ILogger<TenantController> logger, ITenantService tenantService, IUnitOfWork unitOfWork, RoleManager<ApplicationRole> roleManager) : base(logger)
    {
        _mapper = mapper;
        _deviceService = deviceService;
        _tenantService = tenantService;
        _unitOfWork = unitOfWork;
        _roleManager = roleManager;
    }

    /// <summary>
    /// Gets all tenants
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [ProducesResponseType(typeof(ICollection<TenantDto>), 200)]
    public async Task<IActionResult> Get()
    {
        IGenericRepository<Tenant> genericRepo = _unitOfWork.GetRepository<Tenant>();
        Tenant[] tenants;

        // Organization management sees every tenant. Other callers see only those in
        // VisibleTenantIds.
        if (_tenantService.OrganizationManagement)
        {
            ICollection<Tenant> fetchedTenants = await genericRepo.GetAllAsync(false);
            tenants = fetchedTenants.ToArray();
        }
        else
        {
            List<int> tenantIds = _tenantService.VisibleTenantIds;
            ICollection<Tenant> tenantCollection = await genericRepo.FindAllAsync(t => tenantIds.Contains(t.Id));
            tenants = tenantCollection.ToArray();
        }

        TenantDto[] tenantsToReturn = _mapper.Map<TenantDto[]>(tenants);
        // DeviceCount comes from the device service, not from the mapped entity.
        ConnectWithDeviceAmount(tenantsToReturn);

        return Ok(tenantsToReturn);
    }

    /// <summary>
    /// Gets tenant with defined id
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(TenantDto), 200)]
    public async Task<IActionResult> Get(long id)
    {
        // A tenant outside the caller's visible set answers 404.
        if (!_tenantService.OrganizationManagement && !_tenantService.VisibleTenantIds.Any(t => t == id))
        {
            return NotFound();
        }

        IGenericRepository<Tenant> genericRepo = _unitOfWork.GetRepository<Tenant>();
        Tenant result = await genericRepo.GetByIdAsync(id);
        TenantDto tenant = _mapper.Map<TenantDto>(result);

        ConnectWithDeviceAmount(tenant);

        return Ok(tenant);
    }

    /// <summary>
    /// Creates new tenant in the Database
    /// </summary>
    /// <param name="tenant">Tenant object </param>
    /// <returns></returns>
    [HttpPost]
    [ProducesResponseType(201)]
    public async Task<IActionResult> Create([FromBody] TenantDto tenant)
    {
        IGenericRepository<Tenant> genericRepo = _unitOfWork.GetRepository<Tenant>();

        // The name check ignores case, so "Main" and "MAIN" clash.
        Tenant? existingTenant = genericRepo.Find(x => x.Name.ToLower().Equals(tenant.Name.ToLower()));
        if (existingTenant != null)
        {
            return BadRequest(CreateApiResponse(ApiResponseCode.TenantAlreadyExists));
        }

        Tenant newTenant = genericRepo.Insert(_mapper.Map<Tenant>(tenant));
        await _unitOfWork.SaveChangesAsync();

        // The Location header points at Get(id) for the new tenant.
        return CreatedAtAction(nameof(Get), new { id = newTenant.Id }, _mapper.Map<TenantDto>(newTenant));
    }

    /// <summary>
    /// Updates an existing tenant
    /// </summary>
    /// <param name="id"></param>
    /// <param name="tenant"></param>
    /// <returns></returns>
    [HttpPut("{id}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<TenantDto>> Update(long id, [FromBody] TenantDto tenant)
    {
        if (!_tenantService.OrganizationManagement && !_tenantService.VisibleTenantIds.Any(t => t == id))
        {
            return NotFound();
        }

        IGenericRepository<Tenant> genericRepo = _unitOfWork.GetRepository<Tenant>();

        // SaveChangesAsync runs first. A null result then skips the device service and answers
        // 400.
        Tenant updatedTenant = genericRepo.Update(_mapper.Map<Tenant>(tenant), id)!;
        await _unitOfWork.SaveChangesAsync();

        // Inform observer that a tenant is updated
        if (updatedTenant != null)
        {
            // The device service is told about the changed tenant.
            _deviceService.UpdateTenant(updatedTenant);
            return Ok(_mapper.Map<TenantDto>(updatedTenant));
        }

        return BadRequest();
    }

    /// <summary>
    /// Deletes tenant with specified id
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    [HttpDelete("{id}")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> Delete(long id)
    {
        // Check id can't be deleted when a user tries to delete his own tenant
        if (!_tenantService.OrganizationManagement && id > 0 && this._tenantService.Tenants.Any(t => t.TenantId == id))
        {
            _logger.LogWarning($"Deleting tenant {id} of user is not possible");
            return BadRequest(CreateApiResponse(ApiResponseCode.OwnTenantDeletionImpossible));
        }

        // Every concrete ITenantEntity model in the IBaseModel assembly is checked. New
        // tenant-owned models therefore block deletion without any change here.
        IEnumerable<Type> allModelTypes = Assembly.GetAssembly(typeof(IBaseModel)).GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(IBaseModel).IsAssignableFrom(t) && typeof(ITenantEntity).IsAssignableFrom(t));

        foreach (Type type in allModelTypes)
        {
            // Devices will be handled separately
            if (type == typeof(DeviceMeta))
            {
                continue;
            }

            // A single referencing row of any type stops deletion with TenantInUse.
            int count = await GetTenantReferenceCount(type, id);

            if (count > 0)
            {
                _logger.LogWarning("Cannot delete tenant as there exist entities belonging to tenant");
                return BadRequest(CreateApiResponse(ApiResponseCode.TenantInUse));
            }
        }

        // A role granting any level other than AccessDenied keeps the tenant in use. AccessDenied
        // entries do not.
        bool exist = await _roleManager.Roles
                                       .Include(u => u.ApplicationRoleTenants)
                                        .AnyAsync(u => u.ApplicationRoleTenants.Any(aut => aut.TenantId == id && aut.AccessLevel != TenantAccessLevel.AccessDenied));
        
        if (exist)
        {
            _logger.LogWarning("Cannot delete tenant as its used by a role");
            return BadRequest(CreateApiResponse(ApiResponseCode.TenantInUse));
        }


        // Query filters are bypassed so all devices of the tenant are found, including ones the
        // caller can't see.
        List<DeviceMeta> devices = _unitOfWork.GetDbSetRaw<DeviceMeta>().IgnoreQueryFilters().Where(x => x.TenantId == id).ToList();

        if (devices.Any())
        {
            _logger.LogDebug($"There are <{devices.Count}> that belong to tenant <{id}> -> unassign devices tenant");
            // The devices are moved to the unassigned tenant, not deleted.
            devices.ForEach(x => x.TenantId = TenantConst.UNASSIGNED_TENANT_ID);
        }

        // No more device belonging to tenant -> remove tenant

        IGenericRepository<Tenant> genericRepo = _unitOfWork.GetRepository<Tenant>();

        await genericRepo.DeleteAsync(id);
        // The device moves and the tenant deletion are committed by one SaveChangesAsync.
        await _unitOfWork.SaveChangesAsync();

        return Ok();
    }

    /// <summary>
    /// Gets count of table entries that are connected to a tenant
    /// using linq expression and reflection
    /// </summary>
    /// <param name="type"></param>
    /// <param name="tenantId"></param>
    /// <returns></returns>
    private async Task<int> GetTenantReferenceCount(Type type, long tenantId)
    {
        // All rows of the type, including those of tenants the caller can't see
        object? unfiltered = typeof(EntityFrameworkQueryableExtensions).GetMethods().First(m => m.Name == nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters) && m.GetParameters().Length == 1)
            .MakeGenericMethod(type).Invoke(null, [typeof(IUnitOfWork).GetMethod(nameof(IUnitOfWork.GetDbSetRaw)).MakeGenericMethod(type).Invoke(_unitOfWork, null)]);

        // Build lambda expression t => t.[Property] == tenantId
        ParameterExpression parameterExpression = Expression.Parameter(type, "t");
        MemberExpression member = Expression.Property(parameterExpression, nameof(ITenantEntity.TenantId));
        // Convert.ToInt32 throws OverflowException for ids outside the int range.
        // Expression.Convert then matches the property's own type, such as a nullable int.
        ConstantExpression constant = Expression.Constant(Convert.ToInt32(tenantId));
        BinaryExpression equal = Expression.Equal(member, Expression.Convert(constant, member.Type));
        LambdaExpression genericLambdaExpression = Expression.Lambda(equal, parameterExpression);

        // Picks the two-parameter overload Count(source, predicate), closed over the entity type.
        MethodInfo countMethod = typeof(Queryable).GetMethods().First(m => m.Name == nameof(Queryable.Count) && m.GetParameters().Length == 2).MakeGenericMethod(type);
        // Queryable.Count runs the query synchronously, so the returned task is already complete.
        return (int)countMethod.Invoke(null, [unfiltered, genericLambdaExpression]);
    }

    /// <summary>
    /// Connects given tenants with the amount of devices that are currently connected to this tenant
    /// </summary>
    /// <param name="tenants"></param>
    private void ConnectWithDeviceAmount(params TenantDto[] tenants)
    {
        // Counts are fetched once for all tenants. A tenant without an entry keeps its mapped
        // DeviceCount.
        var allTentantDeviceCountings = _deviceService.GetTentantDeviceAmounts();

        foreach (var tenant in tenants)
        {
            var deviceCount = allTentantDeviceCountings.FirstOrDefault(x => x.TenantId == tenant.Id);
            if (deviceCount != null)
            {
                tenant.DeviceCount = deviceCount.DeviceCount;
            }
        }
    }
}
