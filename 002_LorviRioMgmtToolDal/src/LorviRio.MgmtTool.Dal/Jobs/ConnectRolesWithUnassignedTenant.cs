/*
 * Ensures a tenant row with the fixed Unassigned id exists and links roles to it with
 * AdministrationCollecting access. Which roles are linked depends on the UnassignedDevicesVisible
 * option: every role when it is true, otherwise only roles whose name starts with "Administrator".
 * The tenant is written at once through the DbContext, while the role links go through the unit of
 * work's raw set. Links that already exist are updated in place and missing ones are added, so
 * running it again leaves one link per role.
 */
#nullable enable

using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Job that checks, if ApplicationRoles are connected to the 'Unassigned' Tenant.
    /// In configuration: <see cref="DeviceManagementConfig.UnassignedDevicesVisible" />
    /// </summary>
    public class ConnectRolesWithUnassignedTenant : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("8ef43e60-7ab0-4883-9f5b-f88d62656277");

        public override DateTime DateOfCoding => new DateTime(2024, 07, 11, 06, 0, 0);

        public ConnectRolesWithUnassignedTenant(
            MgmtToolDbContext dbContext,
            RoleManager<ApplicationRole> roleManager,
            IOptionsSnapshot<DeviceManagementConfig> deviceManagementConfigOptions,
            ILogger<ConnectRolesWithUnassignedTenant> logger
        ) : base(logger)
        {
            _dbContext = dbContext;
            _roleManager = roleManager;
            // Kept as a snapshot and read only inside DoWork, so the option value in effect when
            // the job runs decides the role set.
            _deviceManagementConfigOptions = deviceManagementConfigOptions;
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Example: with roles "Administrator", "AdministratorEU" and "Operator" and the option
            // false, only the first two ids are kept; with the option true, all three are kept.
            var applicationRoleIds = _deviceManagementConfigOptions.Value.UnassignedDevicesVisible
                ? _roleManager.Roles.Select(r => r.Id).ToList()
                : _roleManager.Roles.Where(r => r.Name!.StartsWith("Administrator")).Select(r => r.Id).ToList()
            ;

            // Checked before the empty-role case returns, so the tenant exists even when no role
            // gets linked.
            if (!_dbContext.Tenants.Any(t => t.Id == TenantConst.UNASSIGNED_TENANT_ID))
            {
                // the tenant that DeviceMeta.TenantId and the role connections below refer to
                _dbContext.Tenants.Add(new Tenant { Id = TenantConst.UNASSIGNED_TENANT_ID, Name = "Unassigned" });
                // On SQL Server the identity-insert save path is taken so the fixed tenant Id can
                // be written; other providers use a plain SaveChanges.
                if (_dbContext.Database.IsSqlServer()) _dbContext.SaveChangesWithIdentityInsert<Tenant>(); else _dbContext.SaveChanges();
            }

            // An empty role list only logs a warning and returns, after the tenant has already
            // been saved.
            if (!applicationRoleIds.Any())
            {
                _logger.LogWarning("No roles found to connect to the 'Unassigned' tenant");
                return;
            }

            // Loaded once into a set so each role can be routed to Update or Add without a query
            // per role.
            var appRoleIdsWithUnassignedTenant = unitOfWork.GetDbSetRaw<ApplicationRoleTenant>()
                .Where(art => art.TenantId == TenantConst.UNASSIGNED_TENANT_ID)
                .Select(art => art.ApplicationRoleId)
                .ToHashSet()
            ;

            var applicationRoleTenants = unitOfWork.GetDbSetRaw<ApplicationRoleTenant>();
            foreach (var appRoleId in applicationRoleIds)
            {
                var ar = new ApplicationRoleTenant
                {
                    ApplicationRoleId = appRoleId,
                    TenantId = TenantConst.UNASSIGNED_TENANT_ID,
                    AccessLevel = TenantAccessLevel.AdministrationCollecting
                };

                // For an existing link, Update marks this fresh instance as modified, so its
                // AccessLevel is overwritten with AdministrationCollecting.
                if (appRoleIdsWithUnassignedTenant.Contains(appRoleId))
                    unitOfWork.GetDbSetRaw<ApplicationRoleTenant>().Update(ar); //is weirdly performant, but works without checking for entity existence
                else
                {
                    applicationRoleTenants.Add(ar);
                    // Keeps the set in step with the pending inserts, so a repeated id would be
                    // updated rather than inserted twice.
                    appRoleIdsWithUnassignedTenant.Add(appRoleId);
                }
            }
        }

        private readonly MgmtToolDbContext _dbContext;
        private readonly RoleManager<ApplicationRole> _roleManager;
        private readonly IOptionsSnapshot<DeviceManagementConfig> _deviceManagementConfigOptions;
    }
}
