/*
 * Seeds every claim that Roles.GetClaimsForRole returns for the Administrator role onto that role
 * through SeedHelper.SeedRoleClaims and the injected RoleManager, with no filtering by claim type.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Internal;
using System;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class AddSettingsManagementClaim : OneTimeJob
    {
        private readonly RoleManager<ApplicationRole> _roleManager;
        public AddSettingsManagementClaim(Microsoft.Extensions.Logging.ILogger<OneTimeJob> logger, RoleManager<ApplicationRole> roleManager) : base(logger)
        {
            _roleManager = roleManager;
        }

        /// <summary>
        /// Parsed on each read but always the same value, so the job has a fixed identity that
        /// differs from the other jobs here.
        /// </summary>
        public override Guid JobId => Guid.Parse("a5cdabb5-a645-4d66-9e44-daf154652e37");

        public override DateTime DateOfCoding => new DateTime(2021, 7, 5, 6, 35, 00);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Wait blocks the synchronous DoWork until seeding ends, and any failure surfaces as
            // an AggregateException.
            SeedPermissions(_roleManager).Wait();
        }

        private async Task SeedPermissions(RoleManager<ApplicationRole> roleManager)
        {
            await SeedHelper.SeedRoleClaims(roleManager, "Administrator", Roles.GetClaimsForRole("Administrator"));
        }
    }
}
