/*
 * Creates a room controller settings group as a one-time job and places it under the All group. It
 * marks the CB-version device types CB1, CBR and CCP as supported from firmware 1.60, then adds
 * four Backend settings to the new group. Groups are loaded with tracking so that the change to
 * the All group's children is saved. The new group gets an explicit Id one above the current
 * maximum, and the settings link to it by navigation rather than by GroupId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_60c : OneTimeJob
{
    public override Guid JobId => Guid.Parse("487c06ee-ab28-4bbe-bf36-f8b1f5d8334d");
    public override DateTime DateOfCoding => new DateTime(2023, 7, 10, 22, 22, 0);

    public SettingsFW1_60c(ILogger<SettingsFW1_60c> logger) : base(logger) { }

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        const string requiredFWVersion = "1.60";

        IGenericRepository<DeviceSettingsGroup> settingsGroupRepository =
            unitOfWork.GetRepository<DeviceSettingsGroup>();
        IGenericRepository<DeviceSetting> deviceSettingsRepo = unitOfWork.GetRepository<DeviceSetting>();
        IGenericRepository<Models.DeviceType> deviceTypeRepository = unitOfWork.GetRepository<Models.DeviceType>();

        ICollection<DeviceSettingsGroup> groups =
            settingsGroupRepository.GetAll(
                disableChangeTracking: false,
                include: src => src.Include(t => t.SupportedDeviceTypes));

        // Max throws InvalidOperationException on an empty group table. With existing Ids up to
        // 57, the new group gets 58.
        int maxBeforeGroupId = groups.Max(x => x.Id);

        ICollection<Models.DeviceType> deviceTypes = deviceTypeRepository.GetAll();
        string[] roomControllerTypes =
        {
            "CB1",
            "CBR",
            "CCP"
        };
        // The filter is lazy and is evaluated in the foreach below, against the device types
        // already loaded.
        IEnumerable<Models.DeviceType> fw =
            deviceTypes.Where(x => x.RallaRenVersion == RallaRenVersion.CB && roomControllerTypes.Contains(x.Type));

        DeviceSettingsGroup allGroup = groups.First(x => x.Type == DeviceSettingsGroupType.All);

        var roomControllerGroup = new DeviceSettingsGroup(maxBeforeGroupId + 1)
        {
            RequiredFWVersion = requiredFWVersion,
            Type = DeviceSettingsGroupType.RoomController,
        };
        // The new group is registered in the Added state before it is linked to the All group and
        // to the device types.
        settingsGroupRepository.Attach(roomControllerGroup, EntityState.Added);

        allGroup.ChildGroups.Add(roomControllerGroup);

        foreach (Models.DeviceType deviceType in fw)
        {
            roomControllerGroup.AddSupportedDeviceType(deviceType, requiredFWVersion);
        }

        // Setting Group rather than GroupId ties each setting to the new group object itself.
        deviceSettingsRepo.AddRange(
            new DeviceSetting
            {
                Key = "room_controller_enabled",
                Type = DeviceSettingType.room_controller_enabled,
                Group = roomControllerGroup,
                Source = SettingSource.Backend
            }, new DeviceSetting
            {
                Key = "room_controller_host",
                Type = DeviceSettingType.room_controller_host,
                Group = roomControllerGroup,
                Source = SettingSource.Backend
            }, new DeviceSetting
            {
                Key = "room_controller_pathname",
                Type = DeviceSettingType.room_controller_pathname,
                Group = roomControllerGroup,
                Source = SettingSource.Backend
            }, new DeviceSetting
            {
                Key = "room_controller_cert",
                Type = DeviceSettingType.room_controller_cert,
                Group = roomControllerGroup,
                Source = SettingSource.Backend
            });
    }
}
