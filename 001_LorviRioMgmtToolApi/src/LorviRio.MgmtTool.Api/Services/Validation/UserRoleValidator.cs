/*
 * Guards edits to users and roles in ordered steps, any of which can end the decision. The
 * system-administration claim allows everything, and a protected target is denied. Next, the
 * claims the change would grant are checked against the caller's own, and for roles the tenant
 * access levels are checked too. A claim counts as held only when its value is the string true.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Api.Services.Validation;

/// <summary>
/// A user may change users and roles only within his own permissions: system administrators anything; others no
/// protected user or role, no permission (claim) they do not hold, no access to a tenant they cannot access
/// </summary>
public class UserRoleValidator : IUserRoleValidator
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly JwtIssuerOptions _jwtOptions;

    public UserRoleValidator(UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager, IOptions<JwtIssuerOptions> jwtOptions)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _jwtOptions = jwtOptions.Value;
    }

    public async Task<bool> ValidateUserUpdate(Guid userId, UserDto dto, ClaimsPrincipal userPrincipal)
    {
        if (HasClaim(userPrincipal, Claims.SystemAdministration))
            return true;

        var user = await _userManager.FindByIdAsync(userId.ToString());
        // An id with no matching user gives null here, which does not deny, and the checks go on.
        if (user?.Protected == true)
            return false;

        if (string.IsNullOrEmpty(dto.Role))
            return true;

        var role = await _roleManager.FindByNameAsync(dto.Role);
        if (role == null)
            return false;

        var roleClaims = await _roleManager.GetClaimsAsync(role);
        // Only role claims set to true must be held by the caller; a role with no such claims
        // passes.
        return roleClaims.Where(c => c.Value == "true").All(c => HasClaim(userPrincipal, c.Type));
    }

    public async Task<bool> ValidateRoleUpdate(Guid roleId, RoleDto dto, ClaimsPrincipal userPrincipal)
    {
        if (HasClaim(userPrincipal, Claims.SystemAdministration))
            return true;

        var role = await _roleManager.FindByIdAsync(roleId.ToString());
        if (role?.Protected == true)
            return false;

        // Claims switched off in the dto are not checked, and a null claim list skips this step.
        if (dto.Claims?.Where(c => c.Value).Any(c => !HasClaim(userPrincipal, c.Key)) == true)
            return false;

        if (HasClaim(userPrincipal, Claims.OrganizationAdministration))
            return true;

        var tenantsClaim = userPrincipal.FindFirst(_jwtOptions.TenantsClaimName)?.Value;
        var ownTenants = tenantsClaim == null ? [] : JsonConvert.DeserializeObject<UserTenant[]>(tenantsClaim);
        // Each tenant the dto grants, apart from AccessDenied entries, needs an own entry with the
        // same id and an access level at least as high in enum order. With no tenants claim the
        // own list is empty, so any granted tenant leads to a denial, while a null Tenants list is
        // allowed.
        return dto.Tenants == null || dto.Tenants.Where(t => t.AccessLevel != TenantAccessLevel.AccessDenied)
            .All(t => ownTenants.Any(o => o.TenantId == t.TenantId && o.AccessLevel >= t.AccessLevel));
    }

    private static bool HasClaim(ClaimsPrincipal principal, string type) => principal?.HasClaim(type, "true") == true;
}
