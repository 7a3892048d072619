/*
 * Builds the backend-sourced device settings for network discovery, the two USB inputs and IP
 * streams 1-4, each keyed by its enum name and linked to the group of the matching group type,
 * then adds them all to the setting repository in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public partial class InitialData : OneTimeJob
    {
        private void SeedDeviceSettings(IUnitOfWork unitOfWork)
        {
            var groups = unitOfWork.GetRepository<DeviceSettingsGroup>().GetAll();
            var settings = new List<DeviceSetting>();

            // The group is found with First, so this throws if no group of that type was returned
            // above.
            void Add(DeviceSettingsGroupType groupType, DeviceSettingType type) => settings.Add(new DeviceSetting
            {
                Key = type.ToString(),
                Type = type,
                GroupId = groups.First(x => x.Type == groupType).Id,
                Source = SettingSource.Backend
            });

            // moved to General_Apps by SettingsFW1_54
            Add(DeviceSettingsGroupType.Mirror_NetworkDeviceDiscovery, DeviceSettingType.wvsolution_mdns_service);
            Add(DeviceSettingsGroupType.Input_USBDevice1, DeviceSettingType.uvc_input0_mode);
            Add(DeviceSettingsGroupType.Input_USBDevice2, DeviceSettingType.uvc_input1_mode);

            // IP streams 1-4 (SettingsFW1_42c adds streams 5-20)
            for (int streamInput = 0; streamInput < 4; streamInput++)
            {
                // Group names count streams from 1 and setting names from 0: streamInput 0 gives
                // Input_IPStream1 with stream_input0_url; Enum.Parse throws on any name not in the
                // enum.
                var groupType = Enum.Parse<DeviceSettingsGroupType>("Input_IPStream" + (streamInput + 1));
                foreach (var name in new[] { "mode", "name", "url", "type", "low_latency" })
                {
                    Add(groupType, Enum.Parse<DeviceSettingType>($"stream_input{streamInput}_{name}"));
                }
            }

            unitOfWork.GetRepository<DeviceSetting>().AddRange(settings);
        }
    }
}
