/*
 * A one-time data job that adds three device setting definitions. Two are Backend-sourced
 * recording settings in the Recording_Config group, and one is a Frontend-sourced splash screen
 * setting in the General_SplashScreen group. It looks up both groups through the unit of work and
 * builds the settings. It gives each one a Key from its enum name and passes them to the
 * DeviceSetting repository.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs;

public class SettingsFW1_74(ILogger<SettingsFW1_74> logger)
    : OneTimeJob(logger)
{
    /// <summary>
    /// Parsed from a fixed literal, so every instance of this job reports the same id.
    /// </summary>
    public override Guid JobId => Guid.Parse("fe5c0046-3578-4d7e-a745-88199abd20ea");
    /// <summary>
    /// No DateTimeKind is given, so this timestamp has Kind Unspecified.
    /// </summary>
    public override DateTime DateOfCoding => new(2025, 10, 16, 6, 0, 0);

    protected override void DoWork(IUnitOfWork unitOfWork)
    {
        var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

        var groups = unitOfWork.GetRepository<DeviceSettingsGroup>()
            .GetAll(false, src => src.Include(t => t.SupportedDeviceTypes), false);
        // First throws InvalidOperationException if no group of this type exists, so the job fails
        // before any setting is added.
        var recordingConfigGroup = groups.First(x => x.Type == DeviceSettingsGroupType.Recording_Config);
        var generalSplashScreenGroup = groups.First(x => x.Type == DeviceSettingsGroupType.General_SplashScreen);

        var addedSettings = new[]
        {
            new DeviceSetting()
            {
                Type = DeviceSettingType.recording_safety_mode, Group = recordingConfigGroup,
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                Type = DeviceSettingType.recording_audio_only_support, Group = recordingConfigGroup,
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                Type = DeviceSettingType.splashScreenShowBackdrop, Group = generalSplashScreenGroup,
                Source = SettingSource.Frontend
            },
        };

        foreach (var setting in addedSettings)
        {
            // Key is the enum member name, for example "recording_safety_mode" for the first
            // setting.
            setting.Key = setting.Type.ToString();
        }

        // Nothing is saved here. The settings are only handed to the repository of the unit of
        // work that was passed in.
        settingsRepo.AddRange(addedSettings);
    }
}
