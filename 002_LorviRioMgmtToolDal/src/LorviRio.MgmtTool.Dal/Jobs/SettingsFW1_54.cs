/*
 * Reshapes tracked settings data for firmware 1.54. It loads all groups and adds a
 * General_PIN_ConnectionID child group under General for the CB device types. It then extends
 * Collaboration_Config to CBP, moves wvsolution_mdns_service to General_Apps and backfills empty
 * versions on group/device-type links with 1.52. Finally it adds eight settings. The lookups run
 * before any edit, and the new group exists before the settings that reference it.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_54 : OneTimeJob
{
    public override Guid JobId { get { return new Guid("0555c07b-f184-4edb-a853-1b56a4cb2eb9"); } }
    public override DateTime DateOfCoding => new DateTime(2022, 5, 19, 4, 50, 0);

    public SettingsFW1_54(ILogger<SettingsFW1_54> logger) : base(logger) { }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        string version = "1.54";

        IGenericRepository<DeviceSettingsGroup> repo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        IGenericRepository<DeviceSetting> settingsRepo = unitOfWork.GetRepository<DeviceSetting>();
        IGenericRepository<DeviceType> dTRepo = unitOfWork.GetRepository<DeviceType>();

        // Tracking is on, and both collections are included because they are modified below.
        System.Collections.Generic.ICollection<DeviceSettingsGroup> allGroups = repo.GetAll(
            disableChangeTracking: false,
            src => src.Include(s => s.ChildGroups).Include(t => t.SupportedDeviceTypes));

        // The new group's id is chosen by hand as the highest id plus one, so ids up to 40 give
        // the PIN group id 41. Max throws if no groups exist.
        int nextId = allGroups.Max(x => x.Id);

        System.Collections.Generic.ICollection<DeviceType> deviceTypes = dTRepo.GetAll(true, null, true);
        System.Collections.Generic.IEnumerable<DeviceType> rallaren5Types = deviceTypes.Where(x => x.RallaRenVersion == RallaRenVersion.CB);

        // First throws when no CBP type exists, which stops the job before any edit.
        DeviceType cbpDT = deviceTypes.First(x => x.Type == "CBP");

        // Get some groups
        DeviceSettingsGroup collabConfigGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Collaboration_Config);
        // Each First lookup throws if its group type is absent.
        DeviceSettingsGroup screenSaverGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Output_Screensaver);
        DeviceSettingsGroup zoomGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.Zoom);
        DeviceSettingsGroup generalAppsGroup = allGroups.First(x => x.Type == DeviceSettingsGroupType.General_Apps);
        DeviceSettingsGroup hdmiGeneral = allGroups.First(x => x.Type == DeviceSettingsGroupType.General);
        DeviceSettingsGroup hdmiFirstGroup = allGroups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Input_HDMI1);

        // Add General_PIN_ConnectionID
        DeviceSettingsGroup pinGroup = new DeviceSettingsGroup(++nextId)
        {
            RequiredFWVersion = version,
            Type = DeviceSettingsGroupType.General_PIN_ConnectionID,
        };

        // Attached as Added so it is inserted with the explicit id. Adding it to General's
        // ChildGroups makes it a child of that group.
        repo.Attach(pinGroup, EntityState.Added);
        hdmiGeneral.ChildGroups.Add(pinGroup);

        foreach (DeviceType deviceType in rallaren5Types)
        {
            // Links the new group to each device type whose RallaRenVersion is CB, passing 1.54 as
            // the version.
            pinGroup.AddSupportedDeviceType(deviceType, version);
        }

        DeviceSetting wvMdnsServiceSetting = settingsRepo.Find(x => x.Type == DeviceSettingType.wvsolution_mdns_service, false, t => t.Include(x => x.Group));
        
        // Add supported device type
        collabConfigGroup.AddSupportedDeviceType(cbpDT, version);

        // The loaded Group navigation is cleared before GroupId is set, so the two cannot disagree
        // and the setting now belongs to General_Apps.
        wvMdnsServiceSetting.Group = null;
        wvMdnsServiceSetting.GroupId = generalAppsGroup.Id;


        // <1.52 devices are not affected
        foreach (DeviceSettingsGroupDeviceType supported in allGroups.SelectMany(x => x.SupportedDeviceTypes))
        {
            // All devices originallay had <=1.52
            if (String.IsNullOrEmpty(supported.RequiredFWVersion))
            {
                // Only null or empty versions become 1.52. A link that already has a version keeps
                // it, and the new PIN group is not in allGroups.
                supported.RequiredFWVersion = "1.52";
            }
        }

        // Eight settings: screensaver, zoom and HDCP attach by GroupId to existing groups, and
        // five attach through the Group navigation to the PIN group being added. Each Key equals
        // its enum name, and Source differs per setting.
        settingsRepo.AddRange(new DeviceSetting[]
        {
            // Add screensaver file
            new DeviceSetting()
            {
                Key = "screensaver_offline_filename",
                Type = DeviceSettingType.screensaver_offline_filename,
                GroupId = screenSaverGroup.Id,
                Source = SettingSource.Backend
            },
            // Zoom enable join
            new DeviceSetting()
            {
                Key = "zoom_enable_join",
                Type = DeviceSettingType.zoom_enable_join,
                GroupId = zoomGroup.Id,
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                Group = pinGroup,
                Type = DeviceSettingType.mirrorPinSize,
                Key = "mirrorPinSize",
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                Group = pinGroup,
                Type = DeviceSettingType.mirrorPinMainScreen,
                Key = "mirrorPinMainScreen",
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                Group = pinGroup,
                Type = DeviceSettingType.airplayPinHdmi2,
                Key = "airplayPinHdmi2",
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                Group = pinGroup,
                Type = DeviceSettingType.dynamic_mirroring_pin_mode,
                Key = "dynamic_mirroring_pin_mode",
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                Group = pinGroup,
                Type = DeviceSettingType.dynamic_mirroring_pin_reset_time_min,
                Key = "dynamic_mirroring_pin_reset_time_min",
                Source = SettingSource.Backend
            },
            // HDCP support
            new DeviceSetting()
            {
                GroupId = hdmiFirstGroup.Id,
                Type = DeviceSettingType.wv_framegrabber_hdcp_support,
                Key = "wv_framegrabber_hdcp_support",
                Source = SettingSource.Backend
            }
        });
    }
}
