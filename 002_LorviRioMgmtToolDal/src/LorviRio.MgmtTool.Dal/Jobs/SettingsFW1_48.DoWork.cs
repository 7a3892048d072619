/*
 * Loads all settings groups with their children and settings, then creates four groups through the
 * local AddGroup, which numbers each from the current highest id, hangs it on a parent, attaches
 * it as Added and links it to CCP. The settings are copied rather than moved, so the source groups
 * keep theirs.
 */
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

/// <summary>
/// Adds the group "Lecture Capture" for CCP from 1.48 (Capture feature pack) with the sub groups Webcasting, Lecture Capture
/// and Recording, holding the settings of the groups Webcast_Config, Recording_LectureCapture and Recording_Config.
/// </summary>
public partial class SettingsFW1_48
{
    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        const string fwVersion = "1.48";

        var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        var groups = groupRepo.GetAll(false, src => src.Include(s => s.ChildGroups).Include(s => s.Settings));
        // Ids are set explicitly: with a highest id of 120, the Lecture Capture group gets 121 and
        // its three children get 122, 123 and 124.
        var maxId = groups.Max(x => x.Id);
        var ccp = unitOfWork.GetRepository<DeviceType>().Find(d => d.Type == "CCP");

        var lectureCapture = AddGroup(groups.First(x => x.Type == DeviceSettingsGroupType.All), DeviceSettingsGroupType.LectureCapture);
        // AddGroup sets ChildGroups to null, so this list must exist before the loop adds the
        // three children to it.
        lectureCapture.ChildGroups = new List<DeviceSettingsGroup>();

        var settings = new List<DeviceSetting>();
        foreach (var (type, sourceType) in new[]
                 {
                     (DeviceSettingsGroupType.LectureCapture_Webcasting, DeviceSettingsGroupType.Webcast_Config),
                     (DeviceSettingsGroupType.LectureCapture_LectureCapture, DeviceSettingsGroupType.Recording_LectureCapture),
                     (DeviceSettingsGroupType.LectureCapture_Recording, DeviceSettingsGroupType.Recording_Config)
                 })
        {
            var group = AddGroup(lectureCapture, type);
            // Only Key, Type and Source are copied into the new settings; First throws if a source
            // group is missing.
            settings.AddRange(groups.First(x => x.Type == sourceType).Settings
                .Select(s => new DeviceSetting { Key = s.Key, Type = s.Type, Source = s.Source, Group = group }));
        }

        unitOfWork.GetRepository<DeviceSetting>().AddRange(settings);

        DeviceSettingsGroup AddGroup(DeviceSettingsGroup parent, DeviceSettingsGroupType type)
        {
            var group = new DeviceSettingsGroup(++maxId)
            {
                RequiredFWVersion = fwVersion,
                Type = type,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.Capture
            };
            parent.ChildGroups.Add(group);
            // Attaching as Added puts the explicit id into the insert.
            groupRepo.Attach(group, EntityState.Added);
            group.AddSupportedDeviceType(ccp);
            return group;
        }
    }
}
