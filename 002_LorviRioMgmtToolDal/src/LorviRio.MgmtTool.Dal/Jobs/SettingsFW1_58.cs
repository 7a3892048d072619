/*
 * Registers five new device settings as a one-time job. Each setting is bound by GroupId to an
 * existing settings group, which is found by its group type. All groups are loaded once, untracked
 * and with their supported device types, and are then picked from memory. Only their Ids are read,
 * so no change tracking is needed. The settings are added in a single AddRange call on the
 * settings repository.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

internal class SettingsFW1_58 : OneTimeJob
{
    public SettingsFW1_58(ILogger<OneTimeJob> logger) : base(logger)
    {
    }

    public override Guid JobId => Guid.Parse("9e6aad92-5926-4d15-95d9-fe545527d665");

    public override DateTime DateOfCoding => new DateTime(2023, 3, 7, 15, 12, 00);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var settingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
        var deviceSettingsRepo = unitOfWork.GetRepository<DeviceSetting>();

        // Each First below throws InvalidOperationException if no group of the requested type
        // exists, so all five group types must already be present.
        var groups = settingsGroupRepo.GetAll(disableChangeTracking: true, include: src => src.Include(t => t.SupportedDeviceTypes)).ToList();

        var statusBarSettings = groups.First(x => x.Type == DeviceSettingsGroupType.General_StatusBar);
        var viewerSettings = groups.First(x => x.Type == DeviceSettingsGroupType.Login_Viewer);

        // Both HDMI resolution groups are needed because one setting is added to each of them.
        var outputHdmi1Settings = groups.First(x => x.Type == DeviceSettingsGroupType.Output_HDMI1Resolution);
        var outputHdmiSettings = groups.First(x => x.Type == DeviceSettingsGroupType.Output_HDMIResolution);

        var mirrorVcastSettings = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror_vCast);

        // The key screensaver_hdmi_off_no_content appears twice, once for the HDMI group and once
        // for the HDMI1 group, so the same key is reused across groups.
        deviceSettingsRepo.AddRange(new[]
         {
                new DeviceSetting
                {
                    Key = "statusBarSettings/ssid",
                    Type = DeviceSettingType.statusBarSettings__ssid,
                    GroupId = statusBarSettings.Id,
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    Key = "viewerResolution",
                    Type = DeviceSettingType.viewerResolution,
                    GroupId = viewerSettings.Id,
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    Key = "screensaver_hdmi_off_no_content",
                    Type = DeviceSettingType.screensaver_hdmi_off_no_content,
                    GroupId = outputHdmiSettings.Id,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "screensaver_hdmi_off_no_content",
                    Type = DeviceSettingType.screensaver_hdmi_off_no_content,
                    GroupId = outputHdmi1Settings.Id,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Key = "camera_back_function",
                    Type = DeviceSettingType.camera_back_function,
                    GroupId = mirrorVcastSettings.Id,
                    Source = SettingSource.Backend
                }
            });
    }

}
