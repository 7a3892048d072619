/*
 * Adds the backend settings dynamic_mirroring_pin_mode and dynamic_mirroring_pin_reset_time_min to
 * each of the Miracast, AirPlay and vCast settings groups, six settings in all. Each group is
 * looked up by its DeviceSettingsGroupType, and its Id becomes the GroupId of its two new
 * settings. The variable sg is reused for each group in turn, so each pair of inserts must stay
 * after the Find for its own group.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingDynamicMirroringPin : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("0cda30bd-35d1-4933-a3c1-a57f89ab41e5");
        public override DateTime DateOfCoding => new DateTime(2019, 10, 7, 11, 11, 00);

        public SettingDynamicMirroringPin(ILogger<SettingDynamicMirroringPin> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // sg.Id is read right after each Find with no check, so all three groups must already
            // exist.
            var repoSettingsGroups = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var repoSettings = unitOfWork.GetRepository<DeviceSetting>();

            // Miracast:
            var sg = repoSettingsGroups.Find(x => x.Type == DeviceSettingsGroupType.Mirror_Miracast);
            // Key is the name of the enum member, so Key and Type always agree; here Key is
            // "dynamic_mirroring_pin_mode".
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_mode.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_mode,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });
            // The second setting goes into the same Miracast group, with Key
            // "dynamic_mirroring_pin_reset_time_min".
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_reset_time_min.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_reset_time_min,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });

            // AirPlay:
            sg = repoSettingsGroups.Find(x => x.Type == DeviceSettingsGroupType.Mirror_Airplay);
            // sg now holds the AirPlay group. The Key strings repeat those of the Miracast
            // settings, so a setting is told apart by GroupId together with Key, not by Key alone.
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_mode.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_mode,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_reset_time_min.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_reset_time_min,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });

            // vCast:
            sg = repoSettingsGroups.Find(x => x.Type == DeviceSettingsGroupType.Mirror_vCast);
            // vCast gets the same pair. A change to one group's pair, such as its Source, has to
            // be repeated in all three blocks to keep the groups alike.
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_mode.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_mode,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.dynamic_mirroring_pin_reset_time_min.ToString(),
                Type = DeviceSettingType.dynamic_mirroring_pin_reset_time_min,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });
        }
    }
}
