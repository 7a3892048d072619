/*
 * Removes both template capabilities, TemplateActivation and TemplateConfiguration, from the
 * device type whose Type is "CVB". The change is made on the entity returned by the unit of work's
 * repository, and this method makes no save call itself.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class DeactivateTemplatesOnCVB : OneTimeJob
    {
        public DeactivateTemplatesOnCVB(ILogger<DeactivateTemplatesOnCVB> logger) : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("b63bb487-c6c5-4380-82be-17faee962560");
        public override DateTime DateOfCoding => new DateTime(2025, 05, 09, 12, 48, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            
            var cvb = deviceTypeRepo.Find(x => x.Type == "CVB");

            // Both flags are combined into one mask first, so a single AND clears them together;
            // every other capability bit is kept.
            cvb.Capability &= ~(DeviceTypeCapability.TemplateActivation | DeviceTypeCapability.TemplateConfiguration);
        }
    }
}
