/*
 * Sets RallaRenVersion on stored device types by matching each type's Key against three fixed
 * lists: VZ1 for the long VZ list, CB for CB1, CBC, CBP and CPP, and VZ2 for VZ8_UHD. The lists
 * share no key, so each type receives at most one value and the order of the loops does not
 * matter. Types whose Key is in none of the lists keep their current value. For example, Key "CPP"
 * gets CB and "VZ8_UHD" gets VZ2.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class RallaRenVersionJob : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("3E8742BE-78FA-4FC4-BC79-A291E402FD55");
        public override DateTime DateOfCoding => new DateTime(2020, 1, 21, 14, 09, 00);

        public RallaRenVersionJob(ILogger<RallaRenVersionJob> logger) : base(logger) { }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // All device types are loaded once and the three filters run in memory over that
            // result, which is why they are plain Func delegates. Values are only assigned on the
            // loaded objects; no repository update call follows.
            var dts = unitOfWork.GetRepository<DeviceType>().GetAll(false, null, false);

            var vz1ProtocolType = new[] { "VZ3", "VZ8P_4", "VZ8L_4", "VZ9P", "VZ9P_3", "VZ9_4L", "VZ9_4F", "VZ3_NEO", "VZ8_NEO", "VCAM", "VZ8_NEOP", "VZ27P_2", "VZP18", "VZP38", "VZC6", "VZC12_2", "VZC12_3", "VZC32", "VZC32_3", "EYE12", "EYE14", "VZC3D" };
            Func<DeviceType, bool> dt_vz1 = x => vz1ProtocolType.Contains(x.Key);
            foreach (var dt in dts.Where(dt_vz1))
            {
                dt.RallaRenVersion = Enums.RallaRenVersion.VZ1;
            }

            var cbProtocolType = new[] { "CB1", "CBC", "CBP", "CPP" };
            Func<DeviceType, bool> dt_cb = x => cbProtocolType.Contains(x.Key);
            foreach (var dt in dts.Where(dt_cb))
            {
                dt.RallaRenVersion = Enums.RallaRenVersion.CB;
            }

            var vz2ProtocolType = new[] {
                "VZ8_UHD",
            };
            Func<DeviceType, bool> dt_vz2 = x => vz2ProtocolType.Contains(x.Key);
            foreach (var dt in dts.Where(dt_vz2))
            {
                dt.RallaRenVersion = Enums.RallaRenVersion.VZ2;
            }
        }
    }
}
