using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// One-time job that adds framegrabber and storage log-level groups under
    /// General_AdvancedLogging for the CB1, CBC and CPP device types, adds their settings, and adds
    /// USB autostart settings to the two existing USB input groups.
    /// </summary>
    public class SettingsFW1_38 : OneTimeJob
    {
        public SettingsFW1_38(ILogger<OneTimeJob> logger) : base(logger) {}

        public override Guid JobId => Guid.Parse("{A53EA363-2BBB-40D4-8A11-E2C7F11B4CB8}");

        public override DateTime DateOfCoding => new DateTime(2020, 5, 18, 10, 30, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            const string fwVersion = "1.38h";
            var deviceSettingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var deviceSettingRepo = unitOfWork.GetRepository<DeviceSetting>();

            var deviceSettingsGroups = deviceSettingsGroupRepo.GetAll(
                disableChangeTracking: false,
                include: src => src
                    .Include(s => s.ChildGroups));
            
            // First throws if there is no General_AdvancedLogging group, so the job stops before
            // anything is attached.
            var underlyingSettingsGroup = deviceSettingsGroups.First(x => x.Type == DeviceSettingsGroupType.General_AdvancedLogging);


            var cbTypes = unitOfWork.GetRepository<DeviceType>()
                .GetAll(disableChangeTracking: true)
                .Where(x => x.Type.Equals("CB1") || x.Type.Equals("CBC") || x.Type.Equals("CPP"));
            
            // New group Ids are assigned explicitly by counting up from the highest loaded Id. For
            // example, a maximum of 57 gives 58 for the framegrabber group and 59 for the storage
            // group. Max throws if no groups exist.
            var maxExistingSettingsGroupId =
                deviceSettingsGroups.Max(x => x.Id);

            var loggingFramegrabber = new DeviceSettingsGroup(++maxExistingSettingsGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_Framegrabber,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };
            // Attaching with EntityState.Added makes the unit of work insert the group with the Id
            // set above.
            deviceSettingsGroupRepo.Attach(loggingFramegrabber, EntityState.Added);

            // ChildGroups was loaded through Include, so the new child is appended to the parent's
            // existing collection.
            underlyingSettingsGroup.ChildGroups.Add(loggingFramegrabber);

            var loggingStorage = new DeviceSettingsGroup(++maxExistingSettingsGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_Storage,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };
            deviceSettingsGroupRepo.Attach(loggingStorage, EntityState.Added);

            underlyingSettingsGroup.ChildGroups.Add(loggingStorage);

            var underlyingSettingsGroupUSBCB1 = deviceSettingsGroups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Input_USBDevice1);
            var underlyingSettingsGroupUSBCB2 = deviceSettingsGroups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Input_USBDevice2);

            var supportedLoggingFramegrabberDevices = new System.Collections.Generic.List<DeviceSettingsGroupDeviceType>();
            var supportedLoggingStorageDevices = new System.Collections.Generic.List<DeviceSettingsGroupDeviceType>();

            // cbTypes is a deferred query and is enumerated here. Each matching device type gets
            // one link row per new group.
            foreach (var dt in cbTypes)
            {
                supportedLoggingFramegrabberDevices.Add(new DeviceSettingsGroupDeviceType {Group = loggingFramegrabber, TypeId = dt.Id});
                supportedLoggingStorageDevices.Add(new DeviceSettingsGroupDeviceType {Group = loggingStorage, TypeId = dt.Id});
            }

            loggingFramegrabber.SupportedDeviceTypes = supportedLoggingFramegrabberDevices;
            loggingStorage.SupportedDeviceTypes = supportedLoggingStorageDevices;
            
            // The two log-level settings point at the new groups by object so they are inserted
            // together with them. The USB settings use the Ids of groups that already exist.
            deviceSettingRepo.AddRange(
                new DeviceSetting
                {
                    Key = "debug_level_framegrabber",
                    Type = DeviceSettingType.debug_level_framegrabber,
                    Group = loggingFramegrabber,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "debug_level_storage",
                    Type = DeviceSettingType.debug_level_storage,
                    Group = loggingStorage,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "uvc_input0_autostart2",
                    Type = DeviceSettingType.uvc_input0_autostart2, 
                    GroupId = underlyingSettingsGroupUSBCB1.Id, 
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "uvc_input1_autostart2",
                    Type = DeviceSettingType.uvc_input1_autostart2, 
                    GroupId = underlyingSettingsGroupUSBCB2.Id,  
                    Source = SettingSource.Backend
                }
            );
        }
    }
}
