/*
 * Adds one backend setting, pip_stream_input_index, to the PictureInPicture settings group.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingPIPStreamInput : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("6AEE66F5-9D73-449B-B3B3-5B6CCC4CD67E");
        public override DateTime DateOfCoding => new DateTime(2019, 10, 28, 11, 30, 00);

        public SettingPIPStreamInput(ILogger<SettingPIPStreamInput> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repoSettingsGroups = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var repoSettings = unitOfWork.GetRepository<DeviceSetting>();

            // PictureInPicture:
            var sg = repoSettingsGroups.Find(x => x.Type == DeviceSettingsGroupType.PictureInPicture);
            // GroupId comes from the group found by its type, so that group must exist before the
            // job runs. Key is the name of the enum member, which keeps it equal to Type.
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.pip_stream_input_index.ToString(),
                Type = DeviceSettingType.pip_stream_input_index,
                GroupId = sg.Id,
                Source = SettingSource.Backend
            });
        }
    }
}
