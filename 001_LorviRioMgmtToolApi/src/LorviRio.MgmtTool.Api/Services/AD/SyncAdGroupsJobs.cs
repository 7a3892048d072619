/*
 * Keeps each role's stored directory group identity in step with the directory. On each scheduled
 * run it does nothing unless provisioning is set to AD. It loads roles that have an ADIdentifier
 * and logs in with the system account only if there is at least one. It then looks each group up
 * by stored GUID, or by identifier when no GUID is stored, and writes back the directory's
 * distinguished name and GUID when they differ. Errors are caught per role, so one bad group does
 * not stop the rest.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.AD;

public class SyncAdGroupsJobs : CronJobBase
{
    private readonly IOptionsMonitor<UserProvisioningConfig> _options;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Read through the options monitor on every access, so a reloaded schedule value is picked up
    /// without recreating the job.
    /// </summary>
    protected override string CronInterval => _options.CurrentValue.ADGroupSyncSchedule;

    protected override bool ExecuteOnStartup => true;

    public SyncAdGroupsJobs(ILogger<SyncAdGroupsJobs> logger, IOptionsMonitor<UserProvisioningConfig> options, IServiceScopeFactory serviceScopeFactory)
        : base(logger)
    {
        _options = options;
        _serviceScopeFactory = serviceScopeFactory;
    }
    public async Task ExecuteAsync()
    {
        if (_options.CurrentValue.ProvisioningType != UserProvisioningType.AD)
        {
            // sync only when we are in AD mode
            return;
        }

        // The job itself is long-lived, so the scoped role manager and directory service come from
        // a scope created per run and disposed when ExecuteAsync ends.
        using var scope = _serviceScopeFactory.CreateScope();
        var adService = scope.ServiceProvider.GetRequiredService<IAdService>();
        var adAuthService = scope.ServiceProvider.GetRequiredService<IAdAuthService>();
        var roleManager = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Identity.RoleManager<ApplicationRole>>();

        var rolesToSync = roleManager.Roles.Where(x => !string.IsNullOrEmpty(x.ADIdentifier)).ToList();

        if (rolesToSync.Count > 0)
        {
            // only login when we want to sync something
            var systemLogin = adService.TrySystemLogin();
            // A failed system login ends the whole run, since no group lookup can succeed without
            // it.
            if (!systemLogin)
            {
                _logger.LogWarning($"Cannot login. Please check your LDAP settings.");
                return;
            }
        }

        foreach (var role in rolesToSync)
        {
            try
            {
                _logger.LogDebug("Group sync {role} ...", role.Name);

                Services.AD.Models.SearchGroupMembersResult? group = null;
                // The GUID is preferred once known, so a group that was renamed or moved in the
                // directory is still found.
                if (role.ADObjectGUID.HasValue)
                {
                    group = adService.SearchGroup(role.ADObjectGUID.Value);
                }
                else
                {
                    group = adService.SearchGroup(role.ADIdentifier);
                }

                // Missing groups are only logged; the role keeps its old identifier and is checked
                // again next run.
                if (group == null)
                {
                    _logger.LogWarning("Group sync {role} could not be found. The configure group seems to be invalid or deleted. Please check configuration of the role.", role.Name);
                    continue;
                }

                // change converted to proper casing so we can configure it manually for better readability
                if (!group.DistinguishedName.Equals(role.ADIdentifier) || !group.ObjectGuid.Equals(role.ADObjectGUID))
                {
                    _logger.LogInformation("Group sync {role} detected change: {oldDN}/{oldGuid} -> {newDN}/{newGuid}", role.Name, role.ADIdentifier, role.ADObjectGUID, group.DistinguishedName, group.ObjectGuid);
                    role.ADIdentifier = group.DistinguishedName;
                    role.ADObjectGUID = group.ObjectGuid;
                    await roleManager.UpdateAsync(role);
                }
            }
            catch (LdapConfigurationException ex)
            {
                // An LDAP configuration problem for one role is logged as a warning, and the loop
                // moves on to the next role.
                _logger.LogWarning("Group sync {role} not possible: " + ex.Message, role.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Group sync {role} with unexpected exception ", role.Name);
            }
        }
    }

    protected override void Execute()
    {
        // The sync is started on the thread pool, and Execute returns without waiting for it to
        // finish.
        Task.Run(async () => await ExecuteAsync());
    }
}
