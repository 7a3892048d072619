/*
 * Inserts six DeviceSetting rows, each with Source Backend, into four existing settings groups
 * found by their DeviceSettingsGroupType. The recording lecture-capture group and the
 * lecture-capture lecture-capture group each get a panopto_instance_name and panopto_app_key pair.
 * The HDMI1 input group gets hdmi_input_1_no_audio, and the vMeeting group gets vmeeting_pin. Each
 * setting's Key string is the same text as its DeviceSettingType member name.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_50 : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("20d6a952-0eef-418e-9186-7a02a254268a");

        public override DateTime DateOfCoding => new DateTime(2021, 10, 26, 9, 40, 00);

        public SettingsFW1_50(Microsoft.Extensions.Logging.ILogger<SettingsFW1_50> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var settingRepo = unitOfWork.GetRepository<DeviceSetting>();

            // Groups are fetched once through GetAll with ChildGroups eagerly included, and the
            // four lookups below all search this one result.
            var groups = groupRepo.GetAll(false, src => src.Include(s => s.ChildGroups), false);

            // First throws InvalidOperationException when no group of the requested type exists.
            // This happens before AddRange, so a missing group stops the job before any setting is
            // added.
            var recordingLctGroup = groups.First(x => x.Type == DeviceSettingsGroupType.Recording_LectureCapture);
            var lctLctGroup = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture_LectureCapture);
            var hdmi1Group = groups.First(x => x.Type == DeviceSettingsGroupType.Input_HDMI1);
            var vMeetingGroup = groups.First(x => x.Type == DeviceSettingsGroupType.vMeeting);

            // Each setting points to its parent through the Group navigation property, so the
            // group entities found above become the parents of the new rows.
            settingRepo.AddRange(new[] {
                new DeviceSetting
                {
                    // The same Key and Type pair is used under both lecture-capture groups. Each
                    // copy is a separate row, and only its Group tells the two apart, so Key alone
                    // does not identify a setting.
                    Key = "panopto_instance_name",
                    Type = DeviceSettingType.panopto_instance_name,
                    Group = recordingLctGroup,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "panopto_app_key",
                    Type = DeviceSettingType.panopto_app_key,
                    Group = recordingLctGroup,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "panopto_instance_name",
                    Type = DeviceSettingType.panopto_instance_name,
                    Group = lctLctGroup,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "panopto_app_key",
                    Type = DeviceSettingType.panopto_app_key,
                    Group = lctLctGroup,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "hdmi_input_1_no_audio",
                    Type = DeviceSettingType.hdmi_input_1_no_audio,
                    Group = hdmi1Group,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "vmeeting_pin",
                    Type = DeviceSettingType.vmeeting_pin,
                    Group = vMeetingGroup,
                    Source = SettingSource.Backend
                }
            });
        }
    }
}
