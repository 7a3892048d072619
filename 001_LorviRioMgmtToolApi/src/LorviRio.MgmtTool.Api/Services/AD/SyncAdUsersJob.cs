/*
 * Reconciles local users that came from the directory with their current directory state. Each
 * run, when provisioning is set to AD, it logs in with the system account and loads every
 * AD-origin user. It finds each one by stored GUID or by name, then updates the disabled flag,
 * name, e-mail and GUID. It recomputes roles through IAdAuthService.TryGetRolesBasedOnAd and adds
 * or removes role memberships so they match the directory groups. LDAP errors end the run with a
 * warning; any other exception is logged by Execute.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.DirectoryServices.Protocols;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.AD;

public class SyncAdUsersJob : CronJobBase
{
    private readonly IOptionsMonitor<UserProvisioningConfig> _options;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Read from the options monitor on each access, so a reloaded schedule value applies without
    /// recreating the job.
    /// </summary>
    protected override string CronInterval => _options.CurrentValue.ADUserSyncSchedule;

    protected override bool ExecuteOnStartup => true;

    public SyncAdUsersJob(ILogger<SyncAdUsersJob> logger, IOptionsMonitor<UserProvisioningConfig> options, IServiceScopeFactory serviceScopeFactory)
        : base(logger)
    {
        _options = options;
        _serviceScopeFactory = serviceScopeFactory;
    }

    protected override async void Execute()
    {
        try
        {
            // Exceptions other than LdapException escape ExecuteAsync and are logged here. There
            // is no per-user catch, so one failing user stops the remaining users in that run.
            await ExecuteAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot sync users.");
        }
    }

    protected async Task ExecuteAsync()
    {
        if (_options.CurrentValue.ProvisioningType != UserProvisioningType.AD)
        {
            // sync only when we are in AD mode
            return;
        }

        try
        {
            // Scoped services come from a scope created per run, because the job outlives any
            // single request scope.
            using var scope = _serviceScopeFactory.CreateScope();
            var adService = scope.ServiceProvider.GetRequiredService<IAdService>();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var adAuthService = scope.ServiceProvider.GetRequiredService<IAdAuthService>();

            var systemLogin = adService.TrySystemLogin();
            if (!systemLogin)
            {
                _logger.LogWarning($"System cannot login to AD -> no user sync is done");
                return;
            }

            // Only users whose Origin is AD are synced; locally created accounts are never
            // touched. The list is materialised before the loop, so updates do not run while the
            // query is still being enumerated.
            var adUsers = userManager.Users.Where(x => x.Origin == UserProvisioningType.AD).ToList();
            foreach (var user in adUsers)
            {
                _logger.LogDebug("SyncUsers, {username} ...", user.UserName);

                Services.AD.Models.SearchUserResult? adUser;
                // Users without a stored GUID are found by name. The attribute block below stores
                // the GUID, so later runs use it.
                if (user.ADObjectGUID.HasValue)
                {
                    _logger.LogTrace("{UserName} Search by objectGUID {ObjectGUID}...", user.UserName, user.ADObjectGUID);
                    adUser = adService.SearchUser(user.ADObjectGUID.Value);
                }
                else
                {
                    _logger.LogTrace("{UserName} Search by username ...", user.UserName);
                    adUser = adService.SearchUser(user.UserName);
                }

                // user, no longer available in AD
                if (adUser == null)
                {
                    // A user that can no longer be found is disabled and saved. The loop then
                    // skips to the next user, so that user's role memberships are left unchanged.
                    _logger.LogInformation("SyncUsers, {username}: Disable, not present anymore", user.UserName);
                    user.Disabled = true;
                    await userManager.UpdateAsync(user);
                    continue;
                }

                // check disabled
                var disabled = (adUser.UserAccountControl & 2) > 0;
                // The code treats bit value 2 as the disabled flag. For example, 66050 (66048 | 2)
                // gives true and 66048 gives false, and the user is saved only when the flag
                // changes.
                if (disabled != user.Disabled)
                {
                    _logger.LogInformation("SyncUsers, {username}: Disabled changes from {prev} to {current}", user.UserName, user.Disabled, disabled);
                    user.Disabled = disabled;
                    await userManager.UpdateAsync(user);
                }

                // check user attributes
                if (string.Equals(user.UserName, adUser.UserName, StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(user.Email, adUser.Email, StringComparison.InvariantCultureIgnoreCase))
                {
                    // usernames changed casing
                    // update user name and and GUID
                    user.Email = adUser.Email;
                    // This block runs when either the local name or the local e-mail equals the
                    // directory value, ignoring case. It copies the directory's exact values and
                    // GUID and saves, even when nothing differs. A user found by GUID whose name
                    // and e-mail both changed keeps the old values.
                    user.Disabled = disabled;
                    user.ADObjectGUID = adUser.ObjectGuid;
                    user.UserName = adUser.UserName;
                    await userManager.UpdateAsync(user);
                }
                // Current local roles are read after the attribute update, so the diff below
                // compares against what is stored now.
                var usersRoles = await userManager.GetRolesAsync(user);
                var adRoles = adAuthService.TryGetRolesBasedOnAd(adUser);

                // add missing user to roles
                foreach (var item in adRoles.Select(x => x.Name))
                {
                    // Role names are matched ignoring case. Each match is removed from usersRoles,
                    // so after the loop usersRoles holds only the roles the directory no longer
                    // grants.
                    var alreadyAssigned = usersRoles.FirstOrDefault(x => x.Equals(item, StringComparison.InvariantCultureIgnoreCase));
                    if (alreadyAssigned == null)
                    {
                        // user is not in this role -> add
                        _logger.LogInformation("SyncUsers, {username}: Add to role {roleName} ...", user.UserName, item);
                        await userManager.AddToRoleAsync(user, item);
                    }
                    else
                    {
                        // user has the role, nothing to do, so remove it from the list, so that we have the list of the ones to remove
                        usersRoles.Remove(alreadyAssigned);
                    }
                }

                // remove redundant user from roles
                foreach (var item in usersRoles)
                {
                    // Every leftover role is removed, including roles without an ADIdentifier,
                    // because TryGetRolesBasedOnAd never returns those. For example, local roles
                    // {Admin, Viewer} and directory roles {admin, Editor} keep Admin, add Editor
                    // and remove Viewer.
                    _logger.LogInformation("SyncUsers, {username}: Remove from role {roleName} ...", user.UserName, item);
                    await userManager.RemoveFromRoleAsync(user, item);
                }
            }
        }
        catch (LdapException ex)
        {
            // An LDAP error aborts the remaining users for this run; changes already saved for
            // earlier users stay.
            _logger.LogWarning(ex, "Cannot sync users. Please check LDAP configuration.");
        }
    }
}
