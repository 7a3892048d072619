/*
 * One-time job that puts "_" in front of the keys of the existing zoom_mode and
 * mgmt_subscribe_mode settings, giving _zoom_mode and _mgmt_subscribe_mode.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingsFW1_40i : OneTimeJob
    {
        public SettingsFW1_40i(Microsoft.Extensions.Logging.ILogger<SettingsFW1_40i> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("afe66d3b-b915-4031-83d5-b57df7041ce0");
        public override DateTime DateOfCoding => new DateTime(2020, 7, 29, 14, 30, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var settingRepo = unitOfWork.GetRepository<DeviceSetting>();

            var settings2change = new string[] { "zoom_mode", "mgmt_subscribe_mode" };

            // ToList loads the matches before the loop changes Key, the same field the filter
            // tests; a second run would find nothing left to rename.
            foreach (var setting in settingRepo.Where(x => settings2change.Contains(x.Key)).ToList())
            {
                setting.Key = "_" + setting.Key;
            }
        }
    }
}
