/*
 * Deletes every DeviceType whose FWType is 5, 7, 8 or 9 in one DeleteWhere call.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class RemoveObsoleteDeviceTypesPart2 : OneTimeJob
    {
        public RemoveObsoleteDeviceTypesPart2(ILogger<OneTimeJob> logger) : base(logger) {}

        public override Guid JobId => Guid.Parse("039c71f1-09e1-4efe-a594-41f1b706891a");
        public override DateTime DateOfCoding => new DateTime(2020, 5, 26, 12, 0, 0);
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Together with the ten values in RemoveObsoleteDeviceTypes, this list covers FWType 1
            // through 14 with no overlap.
            int[] obsoleteDeviceTypes = new[] {5, 7, 8, 9};
            unitOfWork.GetRepository<DeviceType>().DeleteWhere(dt => obsoleteDeviceTypes.Contains(dt.FWType));
        }
    }
}
