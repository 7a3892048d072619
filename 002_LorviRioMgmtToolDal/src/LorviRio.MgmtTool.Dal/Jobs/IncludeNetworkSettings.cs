/*
 * One-time job that finds each device settings group whose RequiredFWVersion is exactly the string
 * "x" and sets it to "1.44a"; groups with any other value are left unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class IncludeNetworkSettings : OneTimeJob
    {
        public IncludeNetworkSettings(ILogger<OneTimeJob> logger) : base(logger) { }

        public override Guid JobId => Guid.Parse("7f222c96-2f47-4053-b764-ebc9cf18bcf8");

        public override DateTime DateOfCoding => new DateTime(2020, 10, 8, 06, 20, 00);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Only the tracked group entities are modified here; this method makes no save call.
            foreach (var group in unitOfWork.GetRepository<DeviceSettingsGroup>().Where(x=>"x".Equals(x.RequiredFWVersion)))
            {
                group.RequiredFWVersion = "1.44a";
            }
        }
    }
}
