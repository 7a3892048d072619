/*
 * One-time job that adds input-stream and other settings for firmware "1.42c". Stream indexes 0–19
 * map to group types Input_IPStream1–20. Indexes 0–3 reuse existing groups, while 4–19 get new
 * groups under the Input group, limited to three device types, each with five new stream settings.
 * Every index also gets an audio_mute setting. YouTube webcast, HDMI WebRTC and Microsoft365
 * local-account settings follow, and all new settings are stored with one AddRange at the end.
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
    public class SettingsFW1_42c : OneTimeJob
    {
        public SettingsFW1_42c(ILogger<OneTimeJob> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("0175d85c-686b-4b17-bc4e-053f501393a7");
        public override DateTime DateOfCoding => new DateTime(2020, 8, 31, 13, 10, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var fwVersion = "1.42c";

            var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();

            // Collects every new setting so they reach the repository in a single AddRange after
            // all new groups are attached.
            var addedSettings = new List<DeviceSetting>();

            var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

            var groups = groupRepo.GetAll(include: src => src.Include(s => s.ChildGroups));

            // First throws if the Input or Microsoft365 group is missing, stopping the job before
            // anything is attached.
            var inputGroup = groups.First(x => DeviceSettingsGroupType.Input == x.Type);

            var microsoft365Group = groups.First(x => DeviceSettingsGroupType.Microsoft365 == x.Type);

            // Seed for the hand-assigned ids of new groups; it is incremented before each use.
            int maxId = groups.Max(x => x.Id);

            var allDeviceTypes = unitOfWork.GetRepository<DeviceType>().GetAll(disableChangeTracking: true);
            // Unlike SettingsFW1_40, CBP is not in this list, so the new stream groups are not
            // linked to it.
            string[] cbTypes4InputStreamStr = { "CBC", "CB1", "CPP" };

            var cbTypes4InputStream = allDeviceTypes.Where(x => cbTypes4InputStreamStr.Contains(x.Type));

            // Twenty iterations; streamInput is zero-based in setting keys, while group types are
            // numbered from one.
            for (int streamInput = 0; streamInput < 20; streamInput++)
            {
                // Replace strips the digit 1, leaving "Input_IPStream", and the one-based number
                // is appended, so streamInput 4 gives "Input_IPStream5"; Enum.Parse throws if the
                // enum has no member of that name.
                var groupTypeStr = ("Input_IPStream1".Replace("1", "") + (streamInput + 1));
                DeviceSettingsGroupType groupType;
                groupType = (DeviceSettingsGroupType)Enum.Parse(typeof(DeviceSettingsGroupType), groupTypeStr);

                DeviceSettingsGroup inputStreamGroup;
                // Indexes 0–3 (Input_IPStream1–4) take the existing group, and indexes 4–19 create
                // one, e.g. with maxId 50 the new groups get ids 51 through 66.
                if (streamInput > 3)
                {
                    inputStreamGroup = new DeviceSettingsGroup(++maxId)
                    {
                        RequiredFWVersion = fwVersion,
                        Type = groupType,
                        ChildGroups = null
                        , RequiredFeaturePacks = CBFeaturePack.None
                    };
                    // Appended to the Input group's loaded ChildGroups, then marked Added so it is
                    // inserted with its preset id.
                    inputGroup.ChildGroups.Add(inputStreamGroup);

                    groupRepo.Attach(inputStreamGroup, EntityState.Added);

                    // Each new group is linked to every device type matched above, by group
                    // reference and device type id.
                    var supportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
                    foreach (var type in cbTypes4InputStream)
                    {
                        supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = inputStreamGroup, TypeId = type.Id });
                    }
                    inputStreamGroup.SupportedDeviceTypes = supportedDeviceTypes;

                    // Five settings whose key and enum type name are the same string, e.g.
                    // streamInput 4 gives stream_input4_mode in group Input_IPStream5; Enum.Parse
                    // throws if the enum lacks that name.
                    addedSettings.AddRange(new DeviceSetting[] {
                    new DeviceSetting()
                    {
                        Key = $"stream_input{streamInput}_mode",
                        Type = (DeviceSettingType) Enum.Parse(typeof(DeviceSettingType),$"stream_input{streamInput}_mode"),
                        Group = inputStreamGroup,
                        Source = SettingSource.Backend
                    },
                    new DeviceSetting()
                    {
                        Key = $"stream_input{streamInput}_name",
                        Type = (DeviceSettingType) Enum.Parse(typeof(DeviceSettingType),$"stream_input{streamInput}_name"),
                        Group = inputStreamGroup,
                        Source = SettingSource.Backend
                    },
                    new DeviceSetting()
                    {
                        Key = $"stream_input{streamInput}_url",
                        Type = (DeviceSettingType) Enum.Parse(typeof(DeviceSettingType),$"stream_input{streamInput}_url"),
                        Group = inputStreamGroup,
                        Source = SettingSource.Backend
                    },
                    new DeviceSetting()
                    {
                        Key = $"stream_input{streamInput}_type",
                        Type = (DeviceSettingType) Enum.Parse(typeof(DeviceSettingType),$"stream_input{streamInput}_type"),
                        Group = inputStreamGroup,
                        Source = SettingSource.Backend
                    },
                    new DeviceSetting()
                    {
                        Key = $"stream_input{streamInput}_low_latency",
                        Type = (DeviceSettingType) Enum.Parse(typeof(DeviceSettingType),$"stream_input{streamInput}_low_latency"),
                        Group = inputStreamGroup,
                        Source = SettingSource.Backend
                    },
                });
                }
                else
                {
                    // Existing group looked up by type; FirstOrDefault gives null when no group of
                    // that type was loaded.
                    inputStreamGroup = groups.FirstOrDefault(x => x.Type == groupType);
                }
                // Added for all twenty indexes, so existing streams 0–3 also gain an audio_mute
                // setting.
                addedSettings.Add(new DeviceSetting()
                {
                    Key = $"stream_input{streamInput}_audio_mute",
                    Type = (DeviceSettingType)Enum.Parse(typeof(DeviceSettingType), $"stream_input{streamInput}_audio_mute"),
                    Group = inputStreamGroup,
                    Source = SettingSource.Backend
                });
            }

            addedSettings.AddRange(new DeviceSetting[] {
                new DeviceSetting()
                {
                    // These settings point to their groups by GroupId instead of the Group
                    // reference, which works because these groups already exist with ids; each
                    // First throws if the group type is absent.
                    GroupId = groups.First(x => DeviceSettingsGroupType.Webcast_Config == x.Type).Id,
                    Type = DeviceSettingType.webcast_youtube_privacy,
                    Key = "webcast_youtube_privacy",
                    Source = SettingSource.Backend
                },
                new DeviceSetting()
                {
                    GroupId = groups.First(x => DeviceSettingsGroupType.Webcast_Config == x.Type).Id,
                    Type = DeviceSettingType.webcast_youtube_title,
                    Key = "webcast_youtube_title",
                    Source = SettingSource.Backend
                },
                new DeviceSetting()
                {
                    GroupId = groups.First(x => DeviceSettingsGroupType.Webcast_Config == x.Type).Id,
                    Type = DeviceSettingType.webcast_youtube_refresh_token,
                    Key = "webcast_youtube_refresh_token",
                    Source = SettingSource.Backend
                },
                new DeviceSetting()
                {
                    GroupId = groups.First(x => DeviceSettingsGroupType.Input_HDMI1 == x.Type).Id,
                    Type = DeviceSettingType.hdmi_input_1_webrtc,
                    Key = "hdmi_input_1_webrtc",
                    Source = SettingSource.Backend
                },
                new DeviceSetting()
                {
                    GroupId = groups.First(x => DeviceSettingsGroupType.Input_HDMI2 == x.Type).Id,
                    Type = DeviceSettingType.hdmi_input_2_webrtc,
                    Key = "hdmi_input_2_webrtc",
                    Source = SettingSource.Backend
                },
                new DeviceSetting() { Key = "office365_local_account_active", Type = DeviceSettingType.microsoft365_local_account_active, Group = microsoft365Group, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "office365_local_account_user", Type = DeviceSettingType.microsoft365_local_account_user, Group = microsoft365Group, Source = SettingSource.Backend },
                new DeviceSetting() { Key = "office365_local_account_pass", Type = DeviceSettingType.microsoft365_local_account_pass, Group = microsoft365Group, Source = SettingSource.Backend }
            });

            // Adds 16×5 stream settings, 20 audio_mute settings and the eight fixed ones, 108 in
            // all, in one call.
            settingsRepo.AddRange(addedSettings);
        }
    }
}
