/*
 * Updates tracked settings data for firmware 1.56. It extends two collaboration groups to CBP and
 * adds a General_AdvancedLogging_SystemAnalysis child group for the CB device types. It also
 * renames four microsoft365 setting keys and adds two settings. The lookups run before any edit.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_56 : OneTimeJob
{
    public SettingsFW1_56(ILogger<SettingsFW1_56> logger) : base(logger) { }

    public override Guid JobId { get { return new Guid("af054ee5-fc24-4a43-bd06-7d5805d7d4ff"); } }
    public override DateTime DateOfCoding => new DateTime(2022, 10, 6, 15, 16, 0);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        string version = "1.56";

        IGenericRepository<DeviceSettingsGroup> repo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        IGenericRepository<DeviceSetting> settingsRepo = unitOfWork.GetRepository<DeviceSetting>();
        IGenericRepository<DeviceType> dTRepo = unitOfWork.GetRepository<DeviceType>();

        System.Collections.Generic.ICollection<DeviceSettingsGroup> allGroups = repo.GetAll(
            disableChangeTracking: false,
            src => src.Include(s => s.ChildGroups).Include(t => t.SupportedDeviceTypes));

        // Uses the same hand-chosen id scheme: the new subgroup gets the highest loaded id plus
        // one.
        int nextId = allGroups.Max(x => x.Id);

        System.Collections.Generic.ICollection<DeviceType> deviceTypes = dTRepo.GetAll(true, null, false);
        System.Collections.Generic.IEnumerable<DeviceType> rallaren5Types = deviceTypes.Where(x => x.RallaRenVersion == RallaRenVersion.CB);

        // First throws when CBP is missing.
        DeviceType cbpDT = deviceTypes.First(x => x.Type == "CBP");

        // Local names do not match the types looked up: collabConfigGroup is Collaboration,
        // screenSaverGroup is Collaboration_Config, zoomGroup is Collaboration_QuickAnnotation and
        // generalAppsGroup is General_AdvancedLogging.
        DeviceSettingsGroup collabConfigGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Collaboration);
        DeviceSettingsGroup screenSaverGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Collaboration_Config);
        DeviceSettingsGroup zoomGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Collaboration_QuickAnnotation);
        DeviceSettingsGroup generalAppsGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.General_AdvancedLogging);

        // Add types
        zoomGroup.AddSupportedDeviceType(cbpDT, version);
        collabConfigGroup.AddSupportedDeviceType(cbpDT, version);

        // Add group
        DeviceSettingsGroup loggingSubGroup = new DeviceSettingsGroup(++nextId)
        {
            RequiredFWVersion = version,
            Type = DeviceSettingsGroupType.General_AdvancedLogging_SystemAnalysis,
        };
        // Inserted with its explicit id and hung under General_AdvancedLogging through
        // ChildGroups.
        repo.Attach(loggingSubGroup, EntityState.Added);
        generalAppsGroup.ChildGroups.Add(loggingSubGroup);

        foreach (DeviceType deviceType in rallaren5Types)
        {
            // Links the subgroup to each CB device type, passing version 1.56.
            loggingSubGroup.AddSupportedDeviceType(deviceType, version);
        }

        // Rename setting
        DeviceSettingType[] wrongOffice365Types = new DeviceSettingType[]
        {
            DeviceSettingType.microsoft365_teams_source,
            DeviceSettingType.microsoft365_local_account_active,
            DeviceSettingType.microsoft365_local_account_pass,
            DeviceSettingType.microsoft365_local_account_user
        };

        // Tracked so the key edits persist, and no related data is loaded.
        System.Collections.Generic.IEnumerable<DeviceSetting> wrongOffic365Settings = settingsRepo.FindAll(x => wrongOffice365Types.Contains(x.Type), disableChangeTracking: false, null);
        foreach (DeviceSetting toReplace in wrongOffic365Settings)
        {
            // Only the key text changes, not the Type. Replace is case-sensitive, so a key
            // "microsoft365_teams_source" becomes "office365_teams_source".
            toReplace.Key = toReplace.Key.Replace("microsoft365", "office365");
        }

        // Add settings
        settingsRepo.AddRange(new DeviceSetting[]
        {
            new DeviceSetting()
            {
                // This one goes by id into Collaboration_Config, and the next uses the Group
                // navigation to reach the subgroup being added.
                Key = "autoShowAnnotationMenu",
                Type = DeviceSettingType.autoShowAnnotationMenu,
                GroupId = screenSaverGroup.Id,
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                Key = "system_analyze_enabled",
                Type = DeviceSettingType.system_analyze_enabled,
                Group = loggingSubGroup,
                Source = SettingSource.Backend
            }
        });
    }
}
