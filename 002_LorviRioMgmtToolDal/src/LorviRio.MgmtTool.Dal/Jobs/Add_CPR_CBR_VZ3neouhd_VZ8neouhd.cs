/*
 * Registers four new device types (CPR, CBR, VZ8_NEO_UHD and VZ3_NEO_UHD) in one unit of work and
 * fills in a missing partner portal category on the existing CBP type. DoWork first loads three
 * existing types (CBP, CB1 and VZ8_UHD) through the device type repository and reuses their
 * Capability values for the new types. It then builds the new DeviceType objects and calls
 * CopySettingsGroups from an existing type to each Cynap receiver type. Only after that does it
 * insert all four through the same repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Adds CPR and CBR as device types while copying various properties from other existing devices.
    /// Also adds missing VZ-3neo.UHD and VZ-8neo.UHD as device types while copying various properties from other existing devices.
    /// </summary>
    public class Add_CPR_CBR_VZ3neouhd_VZ8neouhd : OneTimeJob
    {
        public Add_CPR_CBR_VZ3neouhd_VZ8neouhd(
            ILogger<OneTimeJob> logger) 
            : base(logger)
        {
        }

        /// <summary>
        /// Expression-bodied, so the Guid string is parsed on every read, yet each read returns the
        /// same value.
        /// </summary>
        public override Guid JobId => Guid.Parse("eb7ea04b-e9e7-453e-8cbd-611166c21fd6");

        public override DateTime DateOfCoding => new(2021, 5, 3, 4, 50, 00);


        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<Models.DeviceType>();
            // The three lookups by Type code are read below without null checks, so CBP, CB1 and
            // VZ8_UHD must already exist in the table.
            var cynapPro = deviceTypeRepo.Find(d => d.Type == "CBP");
            var cynapPure = deviceTypeRepo.Find(d => d.Type == "CB1");
            var vz8neoUhd = deviceTypeRepo.Find(d => d.Type == "VZ8_UHD");

            // set missing field for CynapPro
            cynapPro.PartnerPortalType = (int)PartnerPortalTypeCategory.CYNAP_PRO;

            // add cynap pure receiver
            var cynapPureReceiver = new Models.DeviceType
            {
                FWType = 33,
                FWGroup = 1,
                RallaRen = true,
                Capability = cynapPro.Capability,
                RallaRenVersion = RallaRenVersion.CB,
                MacPollingLanInterfaces = 1,
                MacPollingWlanInterfaces = 1,
                PartnerPortalType = (int) PartnerPortalTypeCategory.CYNAP_PURE_RECEIVER_BYOD,
                Type = "CPR",
                Pattern = "CPR",
                FWTypeName = "cpr",
                DisplayName = "Cynap Pure Receiver"
            };

            // add cynap pro receiver
            var cynapProReceiver = new Models.DeviceType
            {
                FWType = 34,
                FWGroup = 1,
                RallaRen = true,
                Capability = cynapPure.Capability,
                RallaRenVersion = RallaRenVersion.CB,
                MacPollingLanInterfaces = 2,
                MacPollingWlanInterfaces = 1,
                PartnerPortalType = (int) PartnerPortalTypeCategory.CYNAP_PRO_RECEIVER_BYOD,
                Type = "CBR",
                Pattern = "CBR",
                FWTypeName = "cbr",
                DisplayName = "Cynap Pro"
            };

            // add vz-8neo.uhd
            var vz8neouhd = new Models.DeviceType
            {
                FWType = 35,
                FWGroup = 0,
                RallaRen = true,
                Capability = vz8neoUhd.Capability,
                RallaRenVersion = RallaRenVersion.VZ2,
                MacPollingLanInterfaces = 1,
                MacPollingWlanInterfaces = 1,
                PartnerPortalType = 0,
                Type = "VZ8_NEO_UHD",
                Pattern = "VZ8neo-UHD",
                FWTypeName = "vz8neo-uhd",
                DisplayName = "VZ-8neo.UHD",
                Platform = HardwarePlatform.PF4
            };

            // add vz-3neo.uhd
            var vz3neouhd = new Models.DeviceType
            {
                FWType = 36,
                FWGroup = 0,
                RallaRen = true,
                Capability = vz8neoUhd.Capability,
                RallaRenVersion = RallaRenVersion.VZ2,
                MacPollingLanInterfaces = 1,
                MacPollingWlanInterfaces = 1,
                PartnerPortalType = 0,
                Type = "VZ3_NEO_UHD",
                Pattern = "VZ3neo-UHD",
                FWTypeName = "vz3neo-uhd",
                DisplayName = "VZ-3neo.UHD",
                Platform = HardwarePlatform.PF4
            };

            // CBP is the source for CPR, and the call is given this list of group types, which
            // covers the mirroring variants plus the splash screen.
            CopySettingsGroups(cynapPro, cynapPureReceiver, unitOfWork, new List<DeviceSettingsGroupType>
            {
                DeviceSettingsGroupType.Mirror,
                DeviceSettingsGroupType.Mirror_Airplay,
                DeviceSettingsGroupType.Mirror_AirplayChromecastvCast,
                DeviceSettingsGroupType.Mirror_Chromecast,
                DeviceSettingsGroupType.Mirror_Miracast,
                DeviceSettingsGroupType.Mirror_NetworkDeviceDiscovery,
                DeviceSettingsGroupType.Mirror_PresentationMode,
                DeviceSettingsGroupType.Mirror_vCast,
                DeviceSettingsGroupType.General_SplashScreen,
            });

            // CB1 is the source for CBR, and no group list is passed here, unlike the CPR call
            // above.
            CopySettingsGroups(cynapPure, cynapProReceiver, unitOfWork);

            // The inserts run after both CopySettingsGroups calls and use the repository that did
            // the lookups. The two VZ types are inserted without any CopySettingsGroups call.
            deviceTypeRepo.Insert(cynapPureReceiver);
            deviceTypeRepo.Insert(cynapProReceiver);
            deviceTypeRepo.Insert(vz8neouhd);
            deviceTypeRepo.Insert(vz3neouhd);
        }
    }
}
