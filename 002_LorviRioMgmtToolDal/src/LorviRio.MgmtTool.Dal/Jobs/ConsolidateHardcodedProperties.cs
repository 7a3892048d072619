/*
 * Back-fills the Platform and MAC polling interface counts on existing device types from hardcoded
 * Type-code lists. DoWork loads every DeviceType into a list and, for each row, tests its Type
 * against four arrays and its RallaRenVersion. Only the fields whose test matches are overwritten.
 * The tests are independent, so one type can match several: VZ8_UHD, for example, gets Platform
 * PF4 and two LAN interfaces. Rows matching no test keep their current values.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Removes hardcoded properties based on devices, and moves them into fields in the DeviceTypes
    /// </summary>
    public class ConsolidateHardcodedProperties : OneTimeJob
    {
        public ConsolidateHardcodedProperties(
            ILogger<OneTimeJob> logger) 
            : base(logger)
        {
        }

        public override Guid JobId => Guid.Parse("853b67cc-5140-4228-ba33-9e1c84be67d0");

        public override DateTime DateOfCoding => new(2021, 3, 25, 20, 50, 00);


        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // device type lists
            var platform1Types = new[]
            {
                "VZ8L_4",
                "VZ8P_4",
                "VZ9_4L",
                "VZ9_4F",
                "VZC6",
                "EYE14",
                "VZ3_NEO",
                "VZ8_NEO",
                "VZ8_NEOP"
            };

            var platform4Types = new[]
            {
                "VZ8_UHD"
            };

            var macPolling1LanInterfaces = new[]
            {
                "CBP",
                "CPP"
            };

            var macPollingWlan1LanInterface = new[]
            {
                "CB1",
                "CBC",
                "CCP",
                "VZ8_UHD"
            };

            var deviceTypeRepo = unitOfWork.GetRepository<Models.DeviceType>().GetAll();

            foreach (var deviceType in deviceTypeRepo.ToList())
            {
                if (platform1Types.Contains(deviceType.Type))
                {
                    deviceType.Platform = HardwarePlatform.PF1;
                }

                if (platform4Types.Contains(deviceType.Type))
                {
                    deviceType.Platform = HardwarePlatform.PF4;
                }

                if (macPolling1LanInterfaces.Contains(deviceType.Type))
                {
                    deviceType.MacPollingLanInterfaces = 1;
                }

                // Both MAC lists write the same LAN field, so a code placed in both arrays would
                // end at 2 because this check runs second. No code is in both arrays now.
                if (macPollingWlan1LanInterface.Contains(deviceType.Type))
                {
                    deviceType.MacPollingLanInterfaces = 2;
                }

                // This test ignores the Type lists: every CB-version row gets one WLAN interface,
                // whatever its code.
                if (deviceType.RallaRenVersion == RallaRenVersion.CB)
                {
                    deviceType.MacPollingWlanInterfaces = 1;
                }
            }
        }
    }
}
