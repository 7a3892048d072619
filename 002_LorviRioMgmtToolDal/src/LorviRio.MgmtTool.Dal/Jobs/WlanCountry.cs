/*
 * Adds the backend setting wlan_country, with key "wlan_country", to the settings group of type
 * Network_WLAN.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class WlanCountry : OneTimeJob
    {
        public WlanCountry(ILogger<OneTimeJob> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("354f5acf-f933-443b-95bb-5e6b8b0d8d5a");

        public override DateTime DateOfCoding => new DateTime(2020, 11, 12, 21, 00, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var groupRepo = unitOfWork.GetRepository<Models.DeviceSettingsGroup>();
            var settingRepo = unitOfWork.GetRepository<Models.DeviceSetting>();

            // Find returns the Network_WLAN group, whose Id the new setting points to.
            var group = groupRepo.Find(x => x.Type == DeviceSettingsGroupType.Network_WLAN);

            settingRepo.AddRange(new Models.DeviceSetting[]
            {
                new Models.DeviceSetting
                {
                    // The setting is linked by GroupId alone; it is added through a one-element
                    // AddRange, and nothing is saved here.
                    GroupId = group.Id,
                    Type = DeviceSettingType.wlan_country,
                    Key = "wlan_country",
                    Source = SettingSource.Backend
                }
            });
        }
    }
}
