/*
 * Adds two Frontend device settings, matrixCommandButtonsHdmi2 and matrixCommandButtons, to the
 * existing settings group of type vMatrix_Config. The group is loaded with its supported device
 * types, and the new settings refer to it by its Id. Each setting's Key is taken from its enum
 * name before both are passed to the settings repository in one AddRange call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_63 : OneTimeJob
    {
        public SettingsFW1_63(ILogger<SettingsFW1_63> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("d211e614-1581-4d80-8e0b-14147cec9d8a");
        public override DateTime DateOfCoding => new DateTime(2024, 05, 20, 21, 20, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceSettingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var settingsRepo = unitOfWork.GetRepository<DeviceSetting>();

            // First throws if no vMatrix_Config group exists, so the job stops before anything is
            // added.
            var group = deviceSettingsGroupRepo.GetAll(
                    false,
                    src => src.Include(t => t.SupportedDeviceTypes)
                ).First(x => x.Type == DeviceSettingsGroupType.vMatrix_Config)
            ;

            //add new
            var newConfigs = new DeviceSetting[]
            {
                new DeviceSetting {
                    Type = DeviceSettingType.matrixCommandButtonsHdmi2,
                    GroupId = group.Id, //always use the ID of an existing entity
                    Source = SettingSource.Frontend           
                },
                new DeviceSetting {
                    Type = DeviceSettingType.matrixCommandButtons,
                    GroupId = group.Id,
                    Source = SettingSource.Frontend
                }
            };

            foreach (var config in newConfigs)
            {
                // Key mirrors the enum name; for example, matrixCommandButtons gets the Key
                // "matrixCommandButtons".
                config.Key = config.Type.ToString();
            }

            // Both settings are handed over in one call, after every Key has been set.
            settingsRepo.AddRange(newConfigs);
        }
    }
}
