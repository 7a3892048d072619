/*
 * Sets the FeaturePackHandling capability flag on twelve listed device types by OR-ing it into
 * each matching row's Capability and passing the row to InsertOrUpdate.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class CapabilityFeaturePackHandling : OneTimeJob
    {
        public CapabilityFeaturePackHandling(ILogger<OneTimeJob> logger) : base(logger) { }
        
        public override Guid JobId => Guid.Parse("ab6e8826-cde2-4299-ad61-182684d86920");

        public override DateTime DateOfCoding => new DateTime(2020, 12, 3, 16, 0, 0); 



        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            // Matching is on the exact Type string, so a listed type with no row is skipped. The
            // OR leaves other flags, and an already-set FeaturePackHandling, unchanged.
            string[] typesToUpdateFeaturePackHandling = { "CB1", "CBC", "CPP", "VZ8P_4", "VZ8L_4", "VZ9_4L", "VZ9_4F", "VZ3_NEO", "VZ8_NEO", "VZ8_NEOP", "VZC6", "EYE14" };

            var updateFeaturePackDeviceTypes = deviceTypeRepo.Where(x => typesToUpdateFeaturePackHandling.Contains(x.Type), false).ToList();

            foreach (var tempCapability in updateFeaturePackDeviceTypes)
            {
                tempCapability.Capability |= DeviceTypeCapability.FeaturePackHandling;
                deviceTypeRepo.InsertOrUpdate(tempCapability);
            }
        }
    }
}
