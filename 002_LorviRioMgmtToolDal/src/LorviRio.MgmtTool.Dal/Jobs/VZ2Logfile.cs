/*
 * Adds the DownloadLogfile capability to every device type on hardware platform PF5 or PF4. Each
 * changed type is passed back to the repository's InsertOrUpdate.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class VZ2Logfile : OneTimeJob
    {
        public VZ2Logfile(ILogger<VZ2Logfile> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("cbb48106-702b-4608-be6d-263d168014cf");
        public override DateTime DateOfCoding => new DateTime(2024, 06, 20, 21, 30, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var devTypeRepo = unitOfWork.GetRepository<DeviceType>();

            // VZ2 should be able to download logfiles
            foreach (var dt in devTypeRepo.Where(x => x.Platform == HardwarePlatform.PF5 || x.Platform == HardwarePlatform.PF4).ToList())
            {
                // OR only sets the bit, so a type that already has DownloadLogfile keeps the same
                // value, and its other flags are untouched.
                dt.Capability |= DeviceTypeCapability.DownloadLogfile;
                devTypeRepo.InsertOrUpdate(dt);
            }
        }
    }
}
