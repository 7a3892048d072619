/*
 * Clears the BackupReplace capability flag on the device type whose Type is "CVB" and leaves its
 * other flags unchanged. The entity is read through the unit of work's repository, and this method
 * makes no save call itself.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class DeactivateBackupReplaceOnCVB : OneTimeJob
    {
        public DeactivateBackupReplaceOnCVB(ILogger<DeactivateBackupReplaceOnCVB> logger) : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("50db0359-dc64-4ae5-8284-9a4b187fb697");
        public override DateTime DateOfCoding => new DateTime(2025, 06, 04, 7, 20, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<Models.DeviceType>();

            var cvb = deviceTypeRepo.Find(x => x.Type == "CVB");

            // AND with the inverted flag removes only that bit: BackupReplace|X becomes X, and a
            // value without BackupReplace stays as it is.
            cvb!.Capability &= ~DeviceTypeCapability.BackupReplace;
        }
    }
}
