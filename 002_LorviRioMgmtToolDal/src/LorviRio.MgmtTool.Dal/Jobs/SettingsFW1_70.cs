/*
 * Adds three settings for the "1.70" data to two existing groups.
 * change_background_while_presenting goes to the Output_Windows group as a Backend setting.
 * splashScreenCustomTitle and splashScreenSlideDisplayTime go to the General_SplashScreen group as
 * Frontend settings. Both groups are looked up by type among all groups. Each setting's Key is set
 * from its enum name before the three are added in one AddRange call.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_70 : OneTimeJob
    {
        public SettingsFW1_70(ILogger<SettingsFW1_70> logger) : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("6d10692f-f388-4a94-9481-0fe4625cf64e");
        public override DateTime DateOfCoding => new DateTime(2025, 06, 16, 8, 45, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();
            var allGroups = unitOfWork.GetRepository<DeviceSettingsGroup>().GetAll(
                    false,
                    src => src.Include(t => t.SupportedDeviceTypes)
                )
            ;

            // First throws if either group type is missing, so no setting is added in that case.
            var groupOutputWindows = allGroups.First(x => x.Type == DeviceSettingsGroupType.Output_Windows);
            var groupGeneralSplashScreen = allGroups.First(x => x.Type == DeviceSettingsGroupType.General_SplashScreen);

            var newConfigs = new DeviceSetting[]
            {
                new DeviceSetting
                {
                    // Linked through the Group navigation to the loaded group instance, not
                    // through GroupId.
                    Type = DeviceSettingType.change_background_while_presenting,
                    Group = groupOutputWindows,
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Type = DeviceSettingType.splashScreenCustomTitle,
                    Group = groupGeneralSplashScreen,
                    Source = SettingSource.Frontend
                },
                new DeviceSetting
                {
                    Type = DeviceSettingType.splashScreenSlideDisplayTime,
                    Group = groupGeneralSplashScreen,
                    Source = SettingSource.Frontend
                }
            };

            // Key equals the enum name; for example, splashScreenCustomTitle gets the Key
            // "splashScreenCustomTitle".
            foreach (var config in newConfigs)
            {
                config.Key = config.Type.ToString();
            }

            settingsRepo.AddRange(newConfigs);
        }
    }
}
