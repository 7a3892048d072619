/*
 * Deletes every DeviceType whose FWType is in a fixed list of ten firmware type numbers, using one
 * DeleteWhere call on the repository.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class RemoveObsoleteDeviceTypes : OneTimeJob
    {
        public RemoveObsoleteDeviceTypes(ILogger<OneTimeJob> logger) : base(logger) {}

        public override Guid JobId => Guid.Parse("8540f916-6139-4ebf-bf24-2cac914735d7");
        public override DateTime DateOfCoding => new DateTime(2020, 5, 18, 9, 45, 0);
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // These values are matched against FWType, not against an id. Numbers 5, 7, 8 and 9
            // are left for the Part2 job.
            int[] obsoleteDeviceTypes = new[] {1, 2, 3, 4, 6, 10, 11, 12, 13, 14};
            unitOfWork.GetRepository<DeviceType>().DeleteWhere(dt => obsoleteDeviceTypes.Contains(dt.FWType));
        }
    }
}
