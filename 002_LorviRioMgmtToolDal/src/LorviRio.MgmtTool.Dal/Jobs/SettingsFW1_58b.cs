/*
 * Adds one Backend setting, camera_back_enable_record, to the Mirror_vCast settings group as a
 * one-time job. The group is found by its type from an untracked load of all groups, and only its
 * Id is used to link the new setting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_58b : OneTimeJob
{
    public SettingsFW1_58b(ILogger<OneTimeJob> logger) : base(logger)
    {
    }

    public override Guid JobId => Guid.Parse("7ebc5915-e649-4464-8783-06bdf1fcbdde");

    public override DateTime DateOfCoding => new DateTime(2023, 4, 12, 7, 16, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        IGenericRepository<DeviceSettingsGroup> settingsGroupRepository =
            unitOfWork.GetRepository<DeviceSettingsGroup>();
        IGenericRepository<DeviceSetting> deviceSettingsRepo = unitOfWork.GetRepository<DeviceSetting>();

        // First throws InvalidOperationException when no Mirror_vCast group exists, so the job
        // needs that group to be present already.
        DeviceSettingsGroup mirrorVcastSettings =
            settingsGroupRepository.GetAll(
                    disableChangeTracking: true,
                    include: src => src.Include(t => t.SupportedDeviceTypes))
                .First(x => x.Type == DeviceSettingsGroupType.Mirror_vCast);

        deviceSettingsRepo.AddRange(
            new DeviceSetting
            {
                Key = "camera_back_enable_record",
                Type = DeviceSettingType.camera_back_enable_record,
                GroupId = mirrorVcastSettings.Id,
                Source = SettingSource.Backend
            });
    }

}
