/*
 * Adds seven DeviceSetting rows to existing settings groups. The frontend setting
 * mirrorPinMainScreen goes once into each of four groups: Miracast, Airplay, vCast and viewer
 * login. Three backend USB audio settings go into the Audio_USBMic group. Groups are found by
 * their DeviceSettingsGroupType among all loaded groups, and each setting is linked through the
 * group's existing Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Adds the settings "mirrorPinMainScreen", "usb_mic_rec_stream", "usb_mic_local_out" and "usb_speaker_webconf_split".
    /// </summary>
    public class SettingsFW1_44 : OneTimeJob
    {
        #region Overrides of OneTimeJob
        public SettingsFW1_44(ILogger<SettingsFW1_44> logger) : base(logger) { }

        /// <inheritdoc />
        public override Guid JobId => Guid.Parse("a5778911-f58b-40b3-9632-3190a309a0cd");

        /// <inheritdoc />
        public override DateTime DateOfCoding => new DateTime(2020, 10, 29, 21, 25, 0);

        /// <inheritdoc />
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Both repositories come from the same unit of work; groups are only read and settings
            // are only inserted.
            var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var settingRepo = unitOfWork.GetRepository<DeviceSetting>();

            // All groups are fetched with their child groups and then searched by type for each
            // setting below.
            var groups = groupRepo.GetAll(false, s => s.Include(s => s.ChildGroups));
            // The USB mic group is looked up once because three settings share its Id.
            var audioUsbMicGroup = groups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Audio_USBMic);

            // All seven rows go in through one AddRange call, and nothing is saved here. The key
            // mirrorPinMainScreen appears in four rows that differ only by GroupId.
            settingRepo.AddRange(new DeviceSetting[]
            {
                new DeviceSetting
                {
                    // First throws InvalidOperationException when no group has the requested type,
                    // so a missing mirror or login group stops the job while the array is being
                    // built, before AddRange runs.
                    GroupId = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror_Miracast).Id,
                    Type = DeviceSettingType.mirrorPinMainScreen,
                    Key = "mirrorPinMainScreen",
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    GroupId = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror_Airplay).Id,
                    Type = DeviceSettingType.mirrorPinMainScreen,
                    Key = "mirrorPinMainScreen",
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    GroupId = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror_vCast).Id,
                    Type = DeviceSettingType.mirrorPinMainScreen,
                    Key = "mirrorPinMainScreen",
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    GroupId = groups.First(x => x.Type == DeviceSettingsGroupType.Login_Viewer).Id,
                    Type = DeviceSettingType.mirrorPinMainScreen,
                    Key = "mirrorPinMainScreen",
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    GroupId = audioUsbMicGroup.Id,
                    Type = DeviceSettingType.usb_mic_rec_stream,
                    Key = "usb_mic_rec_stream",
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    GroupId = audioUsbMicGroup.Id,
                    Type = DeviceSettingType.usb_mic_local_out,
                    Key = "usb_mic_local_out",
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    GroupId = audioUsbMicGroup.Id,
                    Type = DeviceSettingType.usb_speaker_webconf_split,
                    Key = "usb_speaker_webconf_split",
                    Source = SettingSource.Backend
                },
            });
        }
        #endregion
    }
}
