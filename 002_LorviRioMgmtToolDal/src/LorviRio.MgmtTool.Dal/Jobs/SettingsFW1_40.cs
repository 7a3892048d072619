/*
 * One-time job that extends the settings catalogue for firmware "1.40d". It loads all settings
 * groups with their child groups and picks five existing groups by type. It then renames a few
 * legacy setting keys and creates a new General_vSolutionLinkPro group under the General group,
 * limited to four device types. Finally it adds ten backend-sourced settings across the Zoom, new,
 * Microsoft365, lecture-capture and Windows-output groups. Each lookup uses First, so all five
 * groups must already exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_40 : OneTimeJob
    {
        public SettingsFW1_40(Microsoft.Extensions.Logging.ILogger<SettingsFW1_40> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("43f08938-fe3a-4489-8d46-edcee9153b32");
        public override DateTime DateOfCoding => new DateTime(2020, 6, 23, 10, 15, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var fwVersion = "1.40d";

            var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

            // ChildGroups is included so the General group's collection is loaded before the new
            // group is appended to it below.
            var groups = groupRepo.GetAll(include: src => src.Include(s => s.ChildGroups));

            // First throws InvalidOperationException if no group of this type exists, which stops
            // the job before anything is renamed or added.
            var generalGroup = groups.First(x => DeviceSettingsGroupType.General == x.Type);

            var zoomGroup = groups.First(x => DeviceSettingsGroupType.Zoom == x.Type);

            var microsoft365Group = groups.First(x => DeviceSettingsGroupType.Microsoft365 == x.Type);

            var panoptoGroup = groups.First(x => DeviceSettingsGroupType.Recording_LectureCapture == x.Type);

            var videoOutputGroup = groups.First(x => DeviceSettingsGroupType.Output_Windows == x.Type);

            // Device types are only read for their ids, so change tracking is turned off.
            var allDeviceTypes = unitOfWork.GetRepository<DeviceType>().GetAll(disableChangeTracking: true);
            string[] types = { "CBP", "CBC", "CB1", "CPP" };

            // Keeps only device types whose Type code is one of the four listed; the filter runs
            // when the loop below enumerates it.
            var cbTypes4ZoomVSolPro = allDeviceTypes.Where(x => types.Contains(x.Type));

            ChangeSomeNames(settingsRepo);

            // The id is assigned by hand as one above the highest loaded group id, e.g. ids up to
            // 41 give 42; the group is created with no child groups.
            var zoomVSolProGroup = new DeviceSettingsGroup(groups.Max(x => x.Id) + 1)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.General_vSolutionLinkPro,
                ChildGroups = null
                , RequiredFeaturePacks = CBFeaturePack.None
            };
            // Attach with EntityState.Added marks the group for insertion with its preset id.
            groupRepo.Attach(zoomVSolProGroup, EntityState.Added);
            generalGroup.ChildGroups.Add(zoomVSolProGroup);

            // One link row per matching device type; the group is set by reference rather than by
            // id because it is only marked Added here.
            var supportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
            foreach (var type in cbTypes4ZoomVSolPro)
            {
                supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = zoomVSolProGroup, TypeId = type.Id });
            }
            zoomVSolProGroup.SupportedDeviceTypes = supportedDeviceTypes;

            // Every new setting refers to its group through the navigation property. zoom_mode and
            // mgmt_subscribe_mode get the underscore-prefixed types, and the SettingsFW1_40i job
            // later prefixes their keys with "_" as well.
            settingsRepo.AddRange(
                new DeviceSetting() { Key = "zoom_mode", Type = DeviceSettingType._zoom_mode, Group = zoomGroup, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "zoom_name", Type = DeviceSettingType.zoom_name, Group = zoomGroup, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "zoom_id", Type = DeviceSettingType.zoom_id, Group = zoomGroup, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "zoom_password", Type = DeviceSettingType.zoom_password, Group = zoomGroup, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "zoom_vapp", Type = DeviceSettingType.zoom_vapp, Group = zoomGroup, Source = SettingSource.Backend },

                new DeviceSetting() { Key = "mgmt_subscribe_mode", Type = DeviceSettingType._mgmt_subscribe_mode, Group = zoomVSolProGroup, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "mgmt_subscribe_host", Type = DeviceSettingType.mgmt_subscribe_host, Group = zoomVSolProGroup, Source = SettingSource.Backend },

                new DeviceSetting() { Key = "office365_teams_content", Type = DeviceSettingType.microsoft365_teams_content, Group = microsoft365Group, Source = SettingSource.Backend },

                new DeviceSetting() { Key = "panopto_server_secret", Type = DeviceSettingType.panopto_server_secret, Group = panoptoGroup, Source = SettingSource.Backend },

                new DeviceSetting() { Key = "byod_endless_mode", Type = DeviceSettingType.byod_endless_mode, Group = videoOutputGroup, Source = SettingSource.Backend }
            );
        }

        /// <summary>
        /// Renames existing settings to their current keys; each block acts only if Find returns a
        /// setting, so keys that are absent or already renamed are skipped.
        /// </summary>
        private static void ChangeSomeNames(IGenericRepository<DeviceSetting> settingsRepo)
        {
            {
                var setting = settingsRepo.Find(x => "debug_level_storage".Equals(x.Key));
                if (setting is not null)
                    setting.Key = "debug_level_storaged";
            }
            {
                var setting = settingsRepo.Find(x => "webconference0_nativ_support".Equals(x.Key));
                if (setting is not null)
                    setting.Key = "webconference_nativ_support";
            }
            {
                // Matches by type rather than key, so a uvc_input1_mode setting stored under any
                // other key is given the canonical key.
                var setting = settingsRepo.Find(x => x.Type == DeviceSettingType.uvc_input1_mode && x.Key != "uvc_input1_mode");
                if (setting is not null)
                    setting.Key = "uvc_input1_mode";
            }
            {
                var setting = settingsRepo.Find(x => x.Type == DeviceSettingType.uvc_input0_mode && x.Key != "uvc_input0_mode");
                if (setting is not null)
                    setting.Key = "uvc_input0_mode";
            }
        }
    }
}
