/*
 * Prepares the "1.68" settings data. It creates three child groups under General_AdvancedLogging,
 * Recording and Streaming, and each new group carries RequiredFWVersion "1.68". The core-dump
 * group supports every device type of RallaRenVersion CB, while both camera groups support only
 * CB1 and CBR. It then adds eight settings. Extern source index and type settings go to the
 * webcast and recording camera groups as Backend settings. Three Frontend monitor name settings go
 * to the existing Output_HDMI1Resolution group, and debug_backtrace goes to the core-dump group.
 * New group ids are chained through a shared counter that starts at the highest existing group id.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_68 : OneTimeJob
    {
        public SettingsFW1_68(ILogger<SettingsFW1_68> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("c3977b67-c347-4ed0-b2fa-5289596402a7");
        public override DateTime DateOfCoding => new DateTime(2025, 04, 08, 7, 5, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var version = "1.68";

            var deviceSettingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var deviceTypesRepo = unitOfWork.GetRepository<DeviceType>();
            var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

            // Filtered only by RallaRenVersion here; the camera groups narrow it further to CB1
            // and CBR at the call site.
            var deviceTypesCBB = deviceTypesRepo.GetAll().Where(x => x.RallaRenVersion == RallaRenVersion.CB);

            var allGroups = deviceSettingsGroupRepo.GetAll(
                    false,
                    src => src.Include(t => t.SupportedDeviceTypes)
                )
            ;

            // Max throws on an empty group list. The counter is passed by ref, so each
            // CreateNewGroup call continues from the last one. For example, a maximum of 40 gives
            // the new groups 41, 42 and 43 in call order.
            var maxGroupId = allGroups.Max(x => x.Id);
            var groupAdvModeSaveCoreDump = CreateNewGroup(version, ref maxGroupId, DeviceSettingsGroupType.General_AdvancedLogging, DeviceSettingsGroupType.General_AdvancedLogging_SaveCoreDumps, allGroups, deviceTypesCBB);
            var groupRecCamExtSource = CreateNewGroup(version, ref maxGroupId, DeviceSettingsGroupType.Recording, DeviceSettingsGroupType.Recording_Camera, allGroups, deviceTypesCBB.Where(x => x.Type == "CB1" || x.Type == "CBR"));
            var groupWeCamExtSource = CreateNewGroup(version, ref maxGroupId, DeviceSettingsGroupType.Streaming, DeviceSettingsGroupType.Streaming_Camera, allGroups, deviceTypesCBB.Where(x => x.Type == "CB1" || x.Type == "CBR"));


            // Both lookups throw if the group type is absent. These existing groups are linked by
            // Id below, whereas the new groups are linked through the Group navigation.
            var groupWebCastConfig = allGroups.First(x => x.Type == DeviceSettingsGroupType.Webcast_Config);
            var groupOutputHDMI1 = allGroups.First(x => x.Type == DeviceSettingsGroupType.Output_HDMI1Resolution);


            //add new webcast_extern_source_index and webcast_extern_source_type
            var newConfigs = new DeviceSetting[]
            {
                new DeviceSetting {
                    // The new groups are referenced by object through Group, so the setting and
                    // its group are added together with the id assigned in CreateNewGroup.
                    Type = DeviceSettingType.webcast_extern_source_index,
                    Group = groupWeCamExtSource,
                    Source = SettingSource.Backend
                },
                new DeviceSetting {
                    Type = DeviceSettingType.webcast_extern_source_type,
                    Group = groupWeCamExtSource,
                    Source = SettingSource.Backend
                },
                 new DeviceSetting {
                    Type = DeviceSettingType.recording_extern_source_index,
                    Group = groupRecCamExtSource,
                    Source = SettingSource.Backend
                },
                new DeviceSetting {
                    Type = DeviceSettingType.recording_extern_source_type,
                    Group = groupRecCamExtSource,
                    Source = SettingSource.Backend
                },

                 new DeviceSetting {
                    Type = DeviceSettingType.showConfMonitorName,
                    GroupId = groupOutputHDMI1.Id, //always use the ID of an existing entity
                    Source = SettingSource.Frontend
                },
                new DeviceSetting {
                    Type = DeviceSettingType.confMonitorHdmi1Name,
                    GroupId = groupOutputHDMI1.Id, //always use the ID of an existing entity
                    Source = SettingSource.Frontend
                },
                 new DeviceSetting {
                    Type = DeviceSettingType.confMonitorHdmi2Name,
                    GroupId = groupOutputHDMI1.Id, //always use the ID of an existing entity
                    Source = SettingSource.Frontend
                },
                new DeviceSetting {
                    Type = DeviceSettingType.debug_backtrace,
                    Group = groupAdvModeSaveCoreDump,
                    Source = SettingSource.Backend
                }
            };

            foreach (var config in newConfigs)
            {
                config.Key = config.Type.ToString();
            }

            settingsRepo.AddRange(newConfigs);
        }

        /// <summary>
        /// Creates a new settings group Group for a given parent setting group 
        /// </summary>
        private static DeviceSettingsGroup CreateNewGroup(string version, ref int maxGroupId, DeviceSettingsGroupType parentType, DeviceSettingsGroupType newGroupType, ICollection<DeviceSettingsGroup> groups, IEnumerable<DeviceType> deviceTypes)
        {
            // First throws InvalidOperationException when the collection holds no group of the
            // parent type.
            DeviceSettingsGroup parentGroup = groups.First(x => x.Type == parentType);
            DeviceSettingsGroup groupSave;
            // The pre-increment raises the shared counter before use, so the new group gets one
            // above the previous value. The group is attached to its parent's ChildGroups rather
            // than added to a repository here.
            parentGroup.ChildGroups.Add(groupSave = new DeviceSettingsGroup(++maxGroupId)
            {
                RequiredFWVersion = version,
                Type = newGroupType,
            });
            foreach (var dt in deviceTypes)
            {
                // Every given device type is linked with the same version string as the group's
                // RequiredFWVersion.
                groupSave.AddSupportedDeviceType(dt, version);
            }

            return groupSave;
        }
    }
}
