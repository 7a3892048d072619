/*
 * Marks five PIN-related setting types against firmware 1.54. It loads every setting of those
 * types along with its group. Instances outside the General_PIN_ConnectionID group are flagged
 * obsolete since 1.54, and instances inside it require 1.54.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class DeviceSettingRegardingFwVersions : OneTimeJob
{
    public DeviceSettingRegardingFwVersions(ILogger<DeviceSettingRegardingFwVersions> logger) : base(logger)
    { }

    public override Guid JobId => new Guid("7b4d4947-f0d5-4077-b0bc-5a87fa4d25db");

    public override DateTime DateOfCoding => new DateTime(2022, 8, 8, 9, 0, 0);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        string version = "1.54";

        IGenericRepository<DeviceSetting> settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

        DeviceSettingType[] obsoleteSettings = new DeviceSettingType[]
        {
            DeviceSettingType.mirrorPinSize,
            DeviceSettingType.mirrorPinMainScreen,
            DeviceSettingType.airplayPinHdmi2,
            DeviceSettingType.dynamic_mirroring_pin_mode,
            DeviceSettingType.dynamic_mirroring_pin_reset_time_min
        };

        // Tracking stays on so the edits below reach the context, and Group is included because
        // the loop reads item.Group.Type.
        System.Collections.Generic.IEnumerable<DeviceSetting> obsoleteSettingsInstances = settingsRepo.FindAll(x => obsoleteSettings.Contains(x.Type), disableChangeTracking: false, t => t.Include(v => v.Group));

        foreach (DeviceSetting item in obsoleteSettingsInstances)
        {
            // Example: a mirrorPinSize row in any other group gets ObsoleteSinceFWVersion "1.54",
            // while the same type in the PIN group gets RequiredFWVersion instead, and that case
            // is not logged.
            if (item.Group.Type != DeviceSettingsGroupType.General_PIN_ConnectionID)
            {
                _logger.LogDebug($"Setting <{item.Id}/{item.Type}/{item.Group.Type}> as obsolet in this group since <{version}>");
                item.ObsoleteSinceFWVersion = version;
            }
            else
            {
                item.RequiredFWVersion = version;
            }
        }
    }
}
