/*
 * For each DeviceType whose Platform is PF4, turns on the SettingsTemplateCreate and
 * SettingsTemplateUpload capability flags and hands the entity to the repository's Update together
 * with its Id.
 */
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class PF4SettingsTemplates : OneTimeJob
    {
        public PF4SettingsTemplates(Microsoft.Extensions.Logging.ILogger<OneTimeJob> logger) : base(logger)
        {

        }

        public override Guid JobId => Guid.Parse("a0ccdc2b-46b5-4b3f-9254-490bc11f1f9a");

        public override DateTime DateOfCoding => new DateTime(2021, 7, 31, 7, 00, 00);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var devTypeRepo = unitOfWork.GetRepository<Models.DeviceType>();
            foreach (var devType in devTypeRepo.FindAll(d => d.Platform == HardwarePlatform.PF4))
            {
                // Bitwise OR keeps any capability bits already set, and a type that already has
                // both flags ends up with the same value.
                devType.Capability |= DeviceTypeCapability.SettingsTemplateCreate | DeviceTypeCapability.SettingsTemplateUpload;
                devTypeRepo.Update(devType, devType.Id);
            }
        }
    }
}
