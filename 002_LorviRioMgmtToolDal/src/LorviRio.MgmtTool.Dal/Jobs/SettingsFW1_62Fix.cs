/*
 * Reorganises device setting groups in a fixed order. First it calls MergeGroups twice: with the
 * two HDMI2 output groups into Output_HDMI1Resolution, then with the RTP HDMI2 streaming group
 * into Streaming_Config. Next it moves two settings into Output_HDMI1Resolution. Last, it splits
 * the audio volume group for the CBR and CB1 device types into separate HDMI out 1 and out 2
 * groups. All changes are made on entities from the unit of work's repositories.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Migrations;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_62Fix : OneTimeJob
{
    public override Guid JobId => Guid.Parse("abca82a2-2f4b-43c8-bfc3-1b87dc4146ff");

    public override DateTime DateOfCoding => new(2024, 1, 13, 22, 41, 00);

    public SettingsFW1_62Fix(ILogger<SettingsFW1_62Fix> logger) : base(logger)
    {
    }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
        var deviceSettingRepo = unitOfWork.GetRepository<DeviceSetting>();
        var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        // SplitAudioGroup needs this list to contain the CBR and CB1 device types.
        var allDeviceTypes = deviceTypeRepo.GetAll();
        var outputGroup = groupRepo.Find(x => x.Type == DeviceSettingsGroupType.Output);

        MergeGroups(unitOfWork, fromGroups: new[] { DeviceSettingsGroupType.Output_HDMI2ModeResolution,  DeviceSettingsGroupType.Output_SwapHDMIOutputs }, 
                                       toGroup: DeviceSettingsGroupType.Output_HDMI1Resolution);

        MergeGroups(unitOfWork, fromGroups: new[] { DeviceSettingsGroupType.Streaming_RTP_Stream_HDMI2 },
                                toGroup: DeviceSettingsGroupType.Streaming_Config);


        MoveSetting(unitOfWork, DeviceSettingsGroupType.Output_HDMI1Resolution, DeviceSettingType.webconference_screenshare_legacy_mode);
        MoveSetting(unitOfWork, DeviceSettingsGroupType.Output_HDMI1Resolution, DeviceSettingType.control_screen_resolution);
        
        // Split "Audio_HDMIOutVolume" into "Audio_HDMIOut1Volume" and "Audio_HDMIOut2Volume"
        SplitAudioGroup(unitOfWork, allDeviceTypes);
    }

    /// <summary>
    /// Looks up the destination group and the setting by type, then loads the setting's current
    /// group through its GroupId. Both groups are loaded with Settings and SupportedDeviceTypes so
    /// their collections can be changed.
    /// </summary>
    private void MoveSetting
    (
       IUnitOfWork unitOfWork, 
       DeviceSettingsGroupType tgtSettingsGroupType,
       DeviceSettingType settingType
    )
    {
        var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        var settingRepo = unitOfWork.GetRepository<DeviceSetting>();
        var destGroup = groupRepo.Find(x => x.Type == tgtSettingsGroupType, include: q => q.Include(x => x.Settings).Include(t => t.SupportedDeviceTypes));
        var setting = settingRepo.Find(x => x.Type == settingType);
        var oldGroup = groupRepo.Find(x => x.Id == setting.GroupId, include: q => q.Include(x => x.Settings).Include(t => t.SupportedDeviceTypes))!;
        // When the setting already sits in the target group, the method returns without changes,
        // so running the job again leaves it in place.
        if (oldGroup.Type == destGroup.Type) return;
        
        oldGroup.Settings.Remove(setting);
        destGroup.Settings.Add(setting);
        // Sets both the navigation and GroupId so the two stay consistent.
        setting.Group = destGroup;
        setting.GroupId = destGroup.Id;
    }


    /// <summary>
    /// First throws InvalidOperationException if either CBR or CB1 is absent from allDeviceTypes.
    /// </summary>
    private static void SplitAudioGroup(IUnitOfWork unitOfWork, ICollection<DeviceType> allDeviceTypes)
    {
        var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        var settingRepo = unitOfWork.GetRepository<DeviceSetting>();
        
        var cbr = allDeviceTypes.First(x => x.Type == "CBR");
        var cb1 = allDeviceTypes.First(x => x.Type == "CB1");

        var oldGroup = groupRepo.Find(x => x.Type == DeviceSettingsGroupType.Audio_HDMIOutVolume, include: q => q.Include(x => x.Settings).Include(t => t.SupportedDeviceTypes))!;
        
        // These are the link entities between the old group and device types, picked by TypeId for
        // the CBR and CB1 types only.
        var offendingDeviceTypes = oldGroup.SupportedDeviceTypes
                                           .Where(x => x.TypeId == cbr.Id || x.TypeId == cb1.Id)
                                           .ToList();
        // If neither type is linked, the method returns here. The hdmi_out2_volume setting is then
        // not removed and no new settings are added.
        if (!offendingDeviceTypes.Any()) return;
        
        var audioOut1Group = groupRepo.Find(x => x.Type == DeviceSettingsGroupType.Audio_HDMIOut1Volume, include: q => q.Include(x => x.Settings).Include(t => t.SupportedDeviceTypes));
        var audioOut2Group = groupRepo.Find(x => x.Type == DeviceSettingsGroupType.Audio_HDMIOut2Volume, include: q => q.Include(x => x.Settings).Include(t => t.SupportedDeviceTypes));

        foreach (var deviceType in offendingDeviceTypes)
        {
            // Each link is removed from the old group and cloned once into the out 1 group and
            // once into the out 2 group. One CBR link therefore becomes two.
            oldGroup.SupportedDeviceTypes.Remove(deviceType);
            SplitGroup(audioOut1Group, deviceType);
            SplitGroup(audioOut2Group, deviceType);
        }


        // The old group loses its hdmi_out2_volume setting. Its replacements are created below in
        // the split groups.
        var oldVolumeSetting = oldGroup.Settings.FirstOrDefault(x => x.Type == DeviceSettingType.hdmi_out2_volume);
        oldGroup.Settings.Remove(oldVolumeSetting);

        // Two new settings: hdmi_out1_volume goes in the out 1 group and hdmi_out2_volume in the
        // out 2 group, both with source Backend.
        var newDeviceGroups = new List<DeviceSetting>()
        {
            new DeviceSetting()
            {
                Type   = DeviceSettingType.hdmi_out1_volume,
                Group  = audioOut1Group,
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                Type   = DeviceSettingType.hdmi_out2_volume,
                Group  = audioOut2Group,
                Source = SettingSource.Backend
            }
        };

        // The key is the enum member name, for example "hdmi_out1_volume".
        newDeviceGroups.ForEach(x => x.Key = x.Type.ToString());
        settingRepo.AddRange(newDeviceGroups);
    }
    
    /// <summary>
    /// Builds a copy of a device-type link and attaches it to targetGroup.
    /// </summary>
    static void SplitGroup(DeviceSettingsGroup targetGroup, DeviceSettingsGroupDeviceType sourceGroupDeviceType)
    {
        //Detach old 
        sourceGroupDeviceType.Group = null;
        sourceGroupDeviceType.Type = null;

        // The Group and Type navigations were cleared first, so the JSON round trip copies the
        // link's own fields, such as TypeId, without walking the group and type object graphs.
        var groupDeviceClone = JsonConvert.DeserializeObject<DeviceSettingsGroupDeviceType>(JsonConvert.SerializeObject(sourceGroupDeviceType));
        targetGroup.SupportedDeviceTypes.Add(groupDeviceClone);
        // The clone takes the target group as its navigation and its GroupId, overwriting the
        // GroupId copied from the source.
        groupDeviceClone.Group = targetGroup;
        groupDeviceClone.GroupId = targetGroup.Id;
    }
}
