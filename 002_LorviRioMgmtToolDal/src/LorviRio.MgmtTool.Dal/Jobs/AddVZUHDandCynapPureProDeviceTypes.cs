/*
 * Inserts two new device types, VZ-8.UHD with Type "VZ8_UHD" and Cynap Pure Pro with Type "CPP".
 * Each is described by a display name, a type code, a match pattern, firmware identifiers and a
 * set of capability flags. Only the repository Insert is called. Other jobs rely on these codes:
 * AddPureProSelectableTemplatesSupport looks the Pure Pro type up by Type "CPP", and
 * RallaRenVersionJob matches "CPP" and "VZ8_UHD" against Key.
 */
using System;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class AddVZUHDandCynapPureProDeviceTypes: OneTimeJob
    {
        public override Guid JobId => Guid.Parse("ACA7BE90-E99D-4597-A127-071346F7F592");
        public override DateTime DateOfCoding => new DateTime(2019, 12, 18, 15, 09, 00);

        public AddVZUHDandCynapPureProDeviceTypes(ILogger<AddVZUHDandCynapPureProDeviceTypes> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repo = unitOfWork.GetRepository<DeviceType>();
            // Capability is the bitwise OR of ten values: power up and down, web interface,
            // firmware update, description change, WOL device list, feature pack install, device
            // info, OSD menu and Wake-on-LAN. Unlike the Pure Pro entry below, it has no settings
            // backup, restore or template flags.
            repo.Insert(new DeviceType()
            {
                DisplayName = "VZ-8.UHD",
                Type = "VZ8_UHD",
                IsRegex = false,
                IsFallback = false,
                Pattern = "VZ8-UHD",
                RallaRen = true,
                FWTypeName = "vz8-uhd",
                FWType = 30,
                FWGroup = 0,
                Capability =
                    DeviceTypeCapability.PowerUp |
                    DeviceTypeCapability.PowerDown |
                    DeviceTypeCapability.WebInterface |
                    DeviceTypeCapability.FirmwareUpdate |
                    DeviceTypeCapability.ChangeDescription |
                    DeviceTypeCapability.AddToWOLDevices |
                    DeviceTypeCapability.InstallFeaturePack |
                    DeviceTypeCapability.DeviceInfo |
                    DeviceTypeCapability.OSDMenu |
                    DeviceTypeCapability.WakeOnLan
            });

            // The Pure Pro entry ORs eighteen capability values. It adds settings backup and
            // restore, template create and upload, connected-device firmware update, box name,
            // EULA reset, background, log download and reboot, but it has no DeviceInfo or OSDMenu
            // flag. Its Type "CPP" is the code that AddPureProSelectableTemplatesSupport searches
            // for, so renaming it here breaks that lookup.
            repo.Insert(new DeviceType()
            {
                DisplayName = "Cynap Pure Pro",
                Type = "CPP",
                IsRegex = false,
                IsFallback = false,
                Pattern = "CPP",
                RallaRen = true,
                FWTypeName = "cpp",
                FWType = 31,
                FWGroup = 1,
                Capability =
                    DeviceTypeCapability.PowerUp |
                    DeviceTypeCapability.PowerDown |
                    DeviceTypeCapability.WebInterface |
                    DeviceTypeCapability.FirmwareUpdate |
                    DeviceTypeCapability.FirmwareUpdateConnectedDevice |
                    DeviceTypeCapability.SettingsBackup |
                    DeviceTypeCapability.SettingsRestore |
                    DeviceTypeCapability.SettingsTemplateCreate |
                    DeviceTypeCapability.SettingsTemplateUpload |
                    DeviceTypeCapability.ChangeDescription |
                    DeviceTypeCapability.ChangeBoxNamen |
                    DeviceTypeCapability.ResetEULA |
                    DeviceTypeCapability.ChangeBackground |
                    DeviceTypeCapability.AddToWOLDevices |
                    DeviceTypeCapability.InstallFeaturePack |
                    DeviceTypeCapability.DownloadLogfile |
                    DeviceTypeCapability.Reboot |
                    DeviceTypeCapability.WakeOnLan
            });

        }
    }
}
