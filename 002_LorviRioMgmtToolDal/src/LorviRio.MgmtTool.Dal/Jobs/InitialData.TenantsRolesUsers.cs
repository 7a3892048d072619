/*
 * Seeds a tenant named Default, the Administrator and Operator roles, their claims, and an admin
 * user as part of the InitialData job. The steps depend on order. SeedRoles takes the tenant with
 * the lowest Id, so a tenant must exist first. SeedPermissions and SeedUsers refer to the roles by
 * name, so SeedRoles must have created them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public partial class InitialData : OneTimeJob
    {
        private void SeedTenants(IUnitOfWork unitOfWork)
        {
            unitOfWork.GetRepository<Tenant>().InsertOrUpdate(new Tenant { Name = "Default" });
        }

        private async System.Threading.Tasks.Task SeedRoles(RoleManager<ApplicationRole> roleManager, IUnitOfWork unitOfWork)
        {
            var tenantRepository = unitOfWork.GetRepository<Tenant>();
            // First throws if no tenant is returned, so SeedTenants has to have inserted one. If
            // there are several tenants, the one with the smallest Id is used.
            var tenant = tenantRepository.GetAll(true, null, true).OrderBy(x => x.Id).First();

            await SeedHelper.CreateRole(roleManager, "Administrator", tenant.Id);
            await SeedHelper.CreateRole(roleManager, "Operator", tenant.Id);
        }

        private async System.Threading.Tasks.Task SeedPermissions(RoleManager<ApplicationRole> roleManager)
        {
            // These names must match the roles created in SeedRoles. Each role gets the claim list
            // that Shared.Roles.GetClaimsForRole returns for the same name.
            await SeedHelper.SeedRoleClaims(roleManager, "Administrator", Shared.Roles.GetClaimsForRole("Administrator"));
            await SeedHelper.SeedRoleClaims(roleManager, "Operator", Shared.Roles.GetClaimsForRole("Operator"));
        }

        private async System.Threading.Tasks.Task SeedUsers(UserManager<ApplicationUser> userManager, IUnitOfWork unitOfWork)
        {
            var language = "en";

            // user
            var userName = "admin";
            // userName is passed for both of the first two arguments, together with the role name
            // "Administrator" and the language "en".
            await SeedHelper.CreateUser(userManager, userName, userName, "Administrator", language);
        }
    }
}
