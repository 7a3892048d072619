/*
 * Adds one Backend-sourced DeviceSetting with key airplay_4k_mode to the Mirror_Airplay settings
 * group. The job first looks up that group and then creates the setting under the group's Id.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_36j : OneTimeJob
    {
        public SettingsFW1_36j(ILogger<SettingsFW1_36j> logger) : base(logger) {}

        public override Guid JobId => Guid.Parse("0fe0811a-1734-4dff-8bf3-9a8d16372af6");

        public override DateTime DateOfCoding => new DateTime(2020, 3, 18, 22, 12, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceSettingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var deviceSettingRepo = unitOfWork.GetRepository<DeviceSetting>();

            // Loads the groups with their ChildGroups and with change tracking on, then takes the
            // first Mirror_Airplay group. If there is none, the result is null and reading its Id
            // below throws a NullReferenceException.
            var mirrorAirsettingsGroup = deviceSettingsGroupRepo.GetAll(
                disableChangeTracking: false,
                include: src => src
                    .Include(s => s.ChildGroups)
            ).FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Mirror_Airplay);

            // The setting's Type enum value matches its Key string. GroupId ties it to the group
            // found above.
            deviceSettingRepo.AddRange(new []
            {
                new DeviceSetting
                {
                    Key = "airplay_4k_mode", 
                    Type = DeviceSettingType.airplay_4k_mode, 
                    GroupId = mirrorAirsettingsGroup.Id, 
                    Source = SettingSource.Backend
                }
            });
        }
    }
}
