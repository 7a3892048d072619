/*
 * Authenticates directory users and creates local Identity accounts for them. TryLogin and
 * TryRegisterAsync both hand the credential check to IAdLoginService, log any exception, and turn
 * it into a false or null result. Registration then looks the user up in the directory, first by
 * name and then by UPN. It maps the user's group memberships onto local roles through
 * TryGetRolesBasedOnAd and creates the account only when at least one role matches.
 * TryGetRolesBasedOnAd is public, and the user sync job also calls it to recompute role
 * membership.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.DirectoryServices.Protocols;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.AD;

public class AdAuthService : IAdAuthService
{
    private readonly ILogger<AdAuthService> _logger;
    private readonly IAdService _adService;
    private readonly IOptionsSnapshot<HostingConfig> _hostingConfig;
    private readonly IOptionsSnapshot<UserProvisioningConfig> _userProvisioningConfig;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly IAdLoginService _adLoginService;

    public AdAuthService(ILogger<AdAuthService> logger, IAdService adService, IOptionsSnapshot<HostingConfig> hostingConfig, IOptionsSnapshot<UserProvisioningConfig> userProvisioningConfig, UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager, IAdLoginService adLoginService)
    {
        _logger = logger;
        _adService = adService;
        _hostingConfig = hostingConfig;
        _userProvisioningConfig = userProvisioningConfig;
        _userManager = userManager;
        _roleManager = roleManager;
        _adLoginService = adLoginService;
    }

    public bool TryLogin(ApplicationUser user, string password)
    {
        try
        {
            // The user name stored on the local account is passed as is, so the credential check
            // runs against the directory on every login rather than against a local password hash.
            var result = _adLoginService.TryLogin(user.UserName, password);
            return result;
        }
        catch (LdapException ex)
        {
            // LDAP failures are logged as a warning with their error code, and all other
            // exceptions as errors. Both fall through to false, so callers cannot tell wrong
            // credentials from an unreachable directory.
            _logger.LogWarning("TryLogin ({username}): Ldap-Error {code}, Message: {message}", user.UserName, ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TryLogin ({username}): Unexpected error on Login", user.UserName);
        }

        return false;
    }


    public async Task<ApplicationUser?> TryRegisterAsync(string userName, string password)
    {
        try
        {
            // first check if AD login works
            var checkLogin = _adLoginService.TryLogin(userName, password);
            // Nothing is read or created unless the password is accepted first, either directly or
            // through the UPN fallback in AdLoginService.
            if (!checkLogin)
            {
                _logger.LogInformation("TryRegister({username}) with invalid login attempt", userName);
                return null;
            }

            // load user from AD
            var adUser = _adService.SearchUser(userName);
            if (adUser == null)
            {
                // fallback: try UPN search
                _logger.LogTrace("TryRegister({username}) UPN Fallback search...", userName);
                adUser = _adService.SearchUserByUPN(userName);
                if (adUser != null)
                {
                    // A UPN match whose directory user name already has a local account returns
                    // that account as it is. There is no role check and no update, so logging in
                    // by e-mail never creates a duplicate.
                    var existingUser = await _userManager.FindByNameAsync(adUser.UserName);
                    if (existingUser != null)
                    {
                        _logger.LogDebug("TryRegister({username}) UPN Fallback search found existing user!", userName);
                        return existingUser;
                    }
                }
            }

            if (adUser == null)
            {
                _logger.LogError("TryRegister({username}) Cannot find user. Is the correct root path configured?", userName);
                return null;
            }

            var adRoles = TryGetRolesBasedOnAd(adUser);
            // A null list and an empty list are both treated as "no matching groups", and
            // registration is refused.
            if ((adRoles?.Count ?? 0) == 0)
            {
                // user has no metching groups assigned
                _logger.LogInformation("TryRegister({username}) with valid login but no matching AD groups configured", userName);
                return null;
            }

            var newUser = new ApplicationUser
            {
                UserName = adUser.UserName,
                Email = adUser.Email,
                EmailConfirmed = !_hostingConfig.Value.Enable2FA,
                Origin = UserProvisioningType.AD,
                ADObjectGUID = adUser.ObjectGuid,
            };
            var createResult = await _userManager.CreateAsync(newUser);
            if (!createResult.Succeeded)
            {
                _logger.LogError("TryRegister({username}) user creation failed: {errors}", userName, string.Join(";", createResult.Errors.Select(x => x.Description)));
                return null;
            }
            // Roles can only be assigned once CreateAsync has stored the user, so this loop must
            // stay after the creation check.
            foreach (var item in adRoles)
            {
                await _userManager.AddToRoleAsync(newUser, item.Name);
            }

            return newUser;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TryRegister({username}) with unexpected exception", userName);
        }

        return null;
    }

    public List<ApplicationRole> TryGetRolesBasedOnAd(Services.AD.Models.SearchUserResult adUser)
    {
        // Only roles with a non-empty ADIdentifier can be granted from the directory; roles
        // without one are never returned here.
        var rolesWithAd = _roleManager.Roles.Where(x => !string.IsNullOrEmpty(x.ADIdentifier)).ToList();

        _logger.LogTrace("{username} is memberOf {MemberOf}", adUser.UserName, string.Join(";", adUser.MemberOf ?? new()));
        _logger.LogTrace("Roles with configured ADIdentifier: {AdIdentifiers}", string.Join(";", rolesWithAd.Select(x => x.ADIdentifier)));

        var comparer = new StringCIComparer();
        // A role is included when its ADIdentifier appears among the user's MemberOf distinguished
        // names, compared with StringCIComparer. For example, MemberOf ["CN=Ops,DC=corp"] and
        // roles with identifiers "CN=Ops,DC=corp" and "CN=Dev,DC=corp" yield just the first role.
        var adRoles = rolesWithAd.Where(x => adUser.MemberOf.Contains(x.ADIdentifier, comparer)).ToList();
        return adRoles;
    }
}
