/*
 * Loads every settings group with its children and device type support, adds a new streaming child
 * group for the CB1 and CBR types, moves their support from the two per-output volume groups into
 * the shared HDMI Out Volume group, and adds three backend settings. All of these changes stay in
 * the unit of work's tracker until it is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

/// <summary>
/// Adds the group "RTP Stream HDMI2" (CB1, CBR) and the settings webconference_screenshare_legacy_mode and control_screen_resolution.
/// CB1 and CBR get both HDMI output volumes in "HDMI Out Volume" (new setting hdmi_out2_volume) instead of one group each.
/// </summary>
public class SettingsFW1_62 : OneTimeJob
{
    /// <summary>
    /// This fixed Guid identifies the job among the one-time jobs, so changing it makes the job
    /// count as a new one.
    /// </summary>
    public override Guid JobId => Guid.Parse("6438e215-3690-47d5-9205-4ab1d7dd054d");
    public override DateTime DateOfCoding => new DateTime(2023, 12, 4, 21, 0, 0);

    public SettingsFW1_62(ILogger<SettingsFW1_62> logger) : base(logger) { }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        const string requiredFWVersion = "1.62";

        IGenericRepository<DeviceSettingsGroup> groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        ICollection<DeviceSettingsGroup> groups = groupRepo.GetAll(false,
            src => src.Include(s => s.ChildGroups).Include(s => s.SupportedDeviceTypes));
        // Device types are filtered in memory after all of them are loaded; if CB1 or CBR is
        // missing, fewer support entries are created.
        List<DeviceType> hdmi2Types = unitOfWork.GetRepository<DeviceType>().GetAll()
            .Where(x => x.Type == "CB1" || x.Type == "CBR").ToList();

        // The new group's id is one above the highest loaded id, and attaching it as Added inserts
        // that id.
        var rtpStreamGroup = new DeviceSettingsGroup(groups.Max(x => x.Id) + 1)
        {
            RequiredFWVersion = requiredFWVersion,
            Type = DeviceSettingsGroupType.Streaming_RTP_Stream_HDMI2,
        };
        groupRepo.Attach(rtpStreamGroup, EntityState.Added);
        groups.First(x => x.Type == DeviceSettingsGroupType.Streaming).ChildGroups.Add(rtpStreamGroup);
        foreach (DeviceType deviceType in hdmi2Types)
        {
            rtpStreamGroup.AddSupportedDeviceType(deviceType, requiredFWVersion, CBFeaturePack.None);
        }

        DeviceSettingsGroup hdmiOutVolume = groups.First(x => x.Type == DeviceSettingsGroupType.Audio_HDMIOutVolume);
        foreach (DeviceSettingsGroup group in groups.Where(x => x.Type is DeviceSettingsGroupType.Audio_HDMIOut1Volume or DeviceSettingsGroupType.Audio_HDMIOut2Volume))
        {
            // ToList takes a snapshot so entries can be removed from the collection being walked.
            // For example, if CB1 is supported by both the HDMI Out 1 and HDMI Out 2 volume
            // groups, the first pass moves its support, with its restrictions, into HDMI Out
            // Volume, and the second pass only removes it because a CB1 entry already exists
            // there.
            foreach (DeviceSettingsGroupDeviceType support in group.SupportedDeviceTypes.Where(x => hdmi2Types.Any(t => t.Id == x.TypeId)).ToList())
            {
                group.SupportedDeviceTypes.Remove(support);
                if (!hdmiOutVolume.SupportedDeviceTypes.Any(x => x.TypeId == support.TypeId))
                {
                    hdmiOutVolume.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                    {
                        Group = hdmiOutVolume, TypeId = support.TypeId, RequiredFWVersion = support.RequiredFWVersion,
                        ObsoleteSinceFWVersion = support.ObsoleteSinceFWVersion, RequiredFeaturePack = support.RequiredFeaturePack,
                        FeaturePackRequiredSinceFWVersion = support.FeaturePackRequiredSinceFWVersion,
                        FeaturePackObsoletSinceFWVersion = support.FeaturePackObsoletSinceFWVersion, RequiredModels = support.RequiredModels
                    });
                }
            }
        }

        DeviceSettingsGroup outputGroup = groups.First(x => x.Type == DeviceSettingsGroupType.Output);
        var newSettings = new[]
        {
            new DeviceSetting { Type = DeviceSettingType.webconference_screenshare_legacy_mode, Group = outputGroup, Source = SettingSource.Backend },
            new DeviceSetting { Type = DeviceSettingType.control_screen_resolution, Group = outputGroup, Source = SettingSource.Backend },
            new DeviceSetting { Type = DeviceSettingType.hdmi_out2_volume, Group = hdmiOutVolume, Source = SettingSource.Backend }
        };
        foreach (DeviceSetting setting in newSettings)
        {
            // The key is the member name, so hdmi_out2_volume gets the key text
            // "hdmi_out2_volume".
            setting.Key = setting.Type.ToString();
        }

        unitOfWork.GetRepository<DeviceSetting>().AddRange(newSettings);
    }
}
