/*
 * Adds the BoxReplacement capability flag to every stored device type whose Type is one of four
 * listed codes, saving each one back through the repository.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class CapabilityBoxReplacement : OneTimeJob
    {
        public CapabilityBoxReplacement(ILogger<OneTimeJob> logger) : base(logger) {}

        public override Guid JobId => Guid.Parse("aa6e8826-cde2-4299-ad61-182684d86920");
        public override DateTime DateOfCoding => new DateTime(2020, 4, 2, 6, 45, 0);
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            var cbTypes = new string[] {"CBP", "CB1", "CBC", "CPP"};
            // The matching rows are copied into a list first, so the loop updates a fixed snapshot
            // and not a live query.
            foreach (var deviceType in deviceTypeRepo.Where(x => cbTypes.Contains(x.Type)).ToList())
            {
                // OR-ing the flag keeps any capabilities already set, and a type that already has
                // it stays unchanged.
                deviceType.Capability |= DeviceTypeCapability.BoxReplacement;
                deviceTypeRepo.InsertOrUpdate(deviceType);
            }
        }
    }
}
