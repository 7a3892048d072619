/*
 * Adds to the Administrator role only those claims from Roles.GetClaimsForRole("Administrator")
 * whose Type is "deviceRegistration", passing the filtered list and the injected RoleManager to
 * SeedHelper.SeedRoleClaims. DoWork blocks on the async seeding with Wait, so the job returns only
 * after seeding has ended.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Internal;
using System;
using System.Linq;

using System.Threading.Tasks;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class AddDeviceRegistrationClaim : OneTimeJob
    {
        private readonly RoleManager<ApplicationRole> _roleManager;
        public AddDeviceRegistrationClaim(Microsoft.Extensions.Logging.ILogger<OneTimeJob> logger, RoleManager<ApplicationRole> roleManager) : base(logger)
        {
            _roleManager = roleManager;
        }

        public override Guid JobId => Guid.Parse("96b3c56c-a7dc-4788-a264-a4c72f45033c");

        public override DateTime DateOfCoding => new DateTime(2022, 2, 7, 6, 18, 00);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Wait turns an exception thrown inside the seeding into an AggregateException raised
            // from DoWork.
            SeedPermissions(_roleManager).Wait();
        }

        private async Task SeedPermissions(RoleManager<ApplicationRole> roleManager)
        {
            // Other Administrator claims are left out by the Type filter.
            await SeedHelper.SeedRoleClaims(roleManager, "Administrator", Roles.GetClaimsForRole("Administrator").Where(c => c.Type == "deviceRegistration").ToList());
        }
    }
}
