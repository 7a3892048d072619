/*
 * Adds a matrixIgnoreTemplates setting to the vMatrix_Config settings group.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingvMatrixExternalTemplateChange : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("6CB68F7F-0936-45D0-B587-7EEEF12D7DB7");
        public override DateTime DateOfCoding => new DateTime(2019, 10, 28, 17, 6, 00);

        public SettingvMatrixExternalTemplateChange(ILogger<SettingvMatrixExternalTemplateChange> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repoSettingsGroups = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var repoSettings = unitOfWork.GetRepository<DeviceSetting>();

            // vMatrix
            var sg = repoSettingsGroups.Find(x => x.Type == DeviceSettingsGroupType.vMatrix_Config);
            // Unlike the other setting jobs in this folder, which use Backend, Source is Frontend
            // here. The vMatrix_Config group must exist because its Id is read directly. Key is
            // the name of the enum member, so it matches Type.
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.matrixIgnoreTemplates.ToString(),
                Type = DeviceSettingType.matrixIgnoreTemplates,
                GroupId = sg.Id,
                Source = SettingSource.Frontend
            });
        }
    }
}
