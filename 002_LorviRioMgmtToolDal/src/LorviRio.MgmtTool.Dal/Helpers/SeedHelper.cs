/*
 * Seeds ASP.NET Core Identity roles, role claims and users so that a repeated run leaves existing
 * data alone: each method returns early when its role or user is found. Any failed Identity result
 * stops seeding with an InvalidOperationException that lists the error descriptions.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Helpers;

public static class SeedHelper
{
    /// <summary>
    /// UserManager on the given context without password rules (the seeded default password is replaced at first login)
    /// </summary>
    public static UserManager<ApplicationUser> CreateDefaultUserManager(MgmtToolDbContext context)
    {
        var store = new UserStore<ApplicationUser, ApplicationRole, MgmtToolDbContext, Guid>(context);
        // The empty password validator list lets any password pass; only the user validator runs,
        // and lookups use upper-invariant normalized names.
        return new UserManager<ApplicationUser>(store, Options.Create(new IdentityOptions()), new PasswordHasher<ApplicationUser>(),
            [new UserValidator<ApplicationUser>()], [], new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), null,
            NullLogger<UserManager<ApplicationUser>>.Instance);
    }

    public static async Task CreateRole(RoleManager<ApplicationRole> roleManager, string roleName, int tenantId)
    {
        if (await roleManager.RoleExistsAsync(roleName))
        {
            return;
        }

        var role = new ApplicationRole(roleName);
        // A new role gets one tenant link that grants access to tenantId; an existing role keeps
        // its links unchanged.
        role.ApplicationRoleTenants.Add(new ApplicationRoleTenant { ApplicationRole = role, TenantId = tenantId, AccessLevel = TenantAccessLevel.AccessGranted });
        ThrowOnError(await roleManager.CreateAsync(role), roleName);
    }

    public static async Task SeedRoleClaims(RoleManager<ApplicationRole> roleManager, string roleName, List<Claim> claims)
    {
        var role = await roleManager.FindByNameAsync(roleName);
        if (role == null)
        {
            return;
        }

        var existing = await roleManager.GetClaimsAsync(role);
        // A claim is skipped when the role already has any claim of the same type, whatever its
        // value, so a changed value for an existing claim type is never added.
        foreach (var claim in claims.Where(c => !existing.Any(e => e.Type == c.Type)))
        {
            ThrowOnError(await roleManager.AddClaimAsync(role, claim), roleName);
        }
    }

    public static async Task CreateUser(UserManager<ApplicationUser> userManager, string userName, string password, string role, string language)
    {
        if (await userManager.FindByNameAsync(userName) != null)
        {
            return;
        }

        var user = new ApplicationUser { UserName = userName, Role = role, Language = language };
        ThrowOnError(await userManager.CreateAsync(user, password), userName);
        // The role must already exist, for example from CreateRole; otherwise AddToRoleAsync
        // fails, and this throws after the user has already been created.
        ThrowOnError(await userManager.AddToRoleAsync(user, role), userName);
    }

    private static void ThrowOnError(IdentityResult result, string name)
    {
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"Seeding {name} failed: {string.Join(", ", result.Errors.Select(e => e.Description))}");
        }
    }
}
