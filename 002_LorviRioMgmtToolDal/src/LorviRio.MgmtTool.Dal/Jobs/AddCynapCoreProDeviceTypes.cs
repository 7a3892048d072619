/*
 * Inserts a new DeviceType row with Type and Pattern "CCP", neither a regex nor a fallback, whose
 * capability flags are taken from the existing "CBC" row.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class AddCynapCoreProDeviceTypes : OneTimeJob
    {
        public override Guid JobId
        {
            get
            {
                return Guid.Parse("ACA7BE90-E99D-4597-A127-072446F7F592");
            }
        }

        public override DateTime DateOfCoding => new DateTime(2021, 2, 10, 14, 30, 0);

        public AddCynapCoreProDeviceTypes(ILogger<AddCynapCoreProDeviceTypes> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();

            var CBCDevice = deviceTypeRepo.Find(d => d.Type == "CBC");
            // The capability is read from CBC at run time, so CCP starts with whatever flags CBC
            // has when this job runs rather than a fixed set.
            DeviceTypeCapability capabilityCBC = CBCDevice.Capability;
            
            DeviceType deviceTypeCynapCorePro = new DeviceType()
            {
                DisplayName = "Cynap Core Pro",
                Type = "CCP",
                IsRegex = false,
                IsFallback = false,
                Pattern = "CCP",
                RallaRen = true,
                FWTypeName = "ccp",
                FWType = 32,
                FWGroup = 1,
                Capability = capabilityCBC,
                RallaRenVersion = RallaRenVersion.CB
            };

            // Only the insert is issued here; jobs that later look up "CCP", such as
            // AddCoreProSelectableTemplatesSupport, depend on this row existing.
            deviceTypeRepo.Insert(deviceTypeCynapCorePro);
        }
    }
}
