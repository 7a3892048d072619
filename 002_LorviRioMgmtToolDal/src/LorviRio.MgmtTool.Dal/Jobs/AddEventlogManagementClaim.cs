/*
 * Grants the Administrator role those of its configured claims whose type is eventlogManagement,
 * as a one-time job. DoWork ignores the unit of work and blocks on the async seeding, which runs
 * through the role manager injected at construction.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class AddEventlogManagementClaim : OneTimeJob
{
    private readonly RoleManager<ApplicationRole>? _roleManager;

    public AddEventlogManagementClaim(ILogger<OneTimeJob> logger, RoleManager<ApplicationRole>? roleManager) :
        base(logger)
    {
        _roleManager = roleManager;
    }

    public override Guid JobId => Guid.Parse("AEB21912-889F-4A96-B327-C24E26BAFA81");

    public override DateTime DateOfCoding => new DateTime(2023, 6, 19, 14, 26, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        // Wait blocks until seeding finishes, and any exception from it surfaces wrapped in an
        // AggregateException.
        SeedPermissions(_roleManager!).Wait();
    }

    private async Task SeedPermissions(RoleManager<ApplicationRole> roleManager)
    {
        await SeedHelper.SeedRoleClaims(roleManager, "Administrator",
            Roles.GetClaimsForRole("Administrator").Where(c => c.Type == "eventlogManagement").ToList());
    }
}
