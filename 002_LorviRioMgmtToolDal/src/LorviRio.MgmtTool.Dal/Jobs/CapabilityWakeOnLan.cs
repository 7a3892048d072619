/*
 * Adds the WakeOnLan capability flag to the device types whose Type is CBP, CB1 or CBC and leaves
 * their other capability flags as they are.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class CapabilityWakeOnLan : OneTimeJob
    {
        public CapabilityWakeOnLan(ILogger<OneTimeJob> logger) : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("504b5121-4e88-4468-a63c-6abe642a3cad");
        public override DateTime DateOfCoding { get { return new DateTime(2019, 10, 08, 08, 38, 00); } }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repoDevTypes = unitOfWork.GetRepository<Models.DeviceType>();
            var dtAdds = new[] { "CBP", "CB1", "CBC" };
            // This is kept as an Expression so that the repository's Where receives a query
            // expression. Contains checks each Type against the three codes.
            Expression<Func<Models.DeviceType, bool>> dtCbPro = x => dtAdds.Contains(x.Type);
            // ToList materializes the matches before InsertOrUpdate is called inside the loop.
            foreach (var dt in repoDevTypes.Where(dtCbPro).ToList())
            {
                // The |= operator only sets the bit, so a type that already has WakeOnLan keeps
                // the same value.
                dt.Capability |= Enums.DeviceTypeCapability.WakeOnLan;
                repoDevTypes.InsertOrUpdate(dt);
            }
        }
    }
}
