/*
 * Seeds a fresh database with tenants, roles, permissions, users, device types, device settings
 * groups and device settings, as a job derived from OneTimeJob. DoWork checks one guard first. It
 * then runs the seeding steps in a fixed order, calling SaveChanges on the shared unit of work
 * between steps so each batch of rows is written before the next step starts. Role and permission
 * work goes through an injected RoleManager. User work goes through a UserManager built over the
 * same database context that the unit of work wraps. The asynchronous seeding calls are waited on
 * one by one, so the whole job runs synchronously.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public partial class InitialData : OneTimeJob
    {
        /// <summary>
        /// Injected role manager shared by SeedRoles and SeedPermissions; unlike the user manager,
        /// it is not built from the unit of work's context.
        /// </summary>
        private readonly RoleManager<ApplicationRole> _roleManager;

        /// <summary>
        /// The logger is handed to the base class, and DoWork writes through its _logger member.
        /// </summary>
        public InitialData(ILogger<OneTimeJob> logger, RoleManager<ApplicationRole> roleManager) : base(logger)
        {
            // Stored without a null check, so a null role manager only shows up when the role and
            // permission steps run.
            _roleManager = roleManager;
        }

        /// <summary>
        /// A fixed Guid literal, so every instance and every run reports the same job identity;
        /// changing it makes this a different job as far as any code comparing ids is concerned.
        /// </summary>
        public override Guid JobId => new Guid("14e89aac-a160-49b9-82e2-baf33fd5a029");

        /// <summary>
        /// A fixed timestamp with DateTimeKind.Unspecified, so it carries no time zone and is never
        /// converted between local time and UTC.
        /// </summary>
        public override DateTime DateOfCoding => new DateTime(2019, 8, 31, 12, 0, 0, DateTimeKind.Unspecified);

        /// <summary>
        /// All seeding runs through the single unit of work passed in, and SaveChanges is called
        /// after the tenant step and after each device step. If any step throws, the rest are
        /// skipped, but rows saved by earlier SaveChanges calls stay written.
        /// </summary>
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Only device types are checked, so when any device type row exists, the whole job is
            // skipped, including tenants, roles, permissions, users and settings.
            if (unitOfWork.GetRepository<DeviceType>().Any())
            {
                // Logs at information level rather than warning, because finding seeded data is
                // treated as a normal outcome.
                _logger.LogInformation("DeviceTypes already exist. Skip job");
                // Returns before any write, so a skipped run leaves the database untouched.
                return;
            }
            // The cast to the concrete UnitOfWork is needed to reach its _context field. Any other
            // IUnitOfWork implementation makes this line throw InvalidCastException before
            // anything is seeded.
            var ut = (UnitOfWork)unitOfWork;
            // Building the user manager over the same context as the unit of work means users
            // created through it and entities added through the repositories are tracked by one
            // context.
            UserManager<ApplicationUser> userManager = SeedHelper.CreateDefaultUserManager(ut._context);
            // Tenants are seeded first and saved straight away, so their rows exist in the
            // database before roles and users are seeded.
            SeedTenants(unitOfWork);
            // First write of the job: only the tenant rows staged by the call above are pending at
            // this point.
            unitOfWork.SaveChanges();
            // Wait blocks until the task ends; a failure inside it surfaces here wrapped in an
            // AggregateException rather than as the original exception.
            SeedRoles(_roleManager, unitOfWork).Wait();
            // Runs after SeedRoles has finished and gets only the role manager, so it works on the
            // roles that the previous step stored.
            SeedPermissions(_roleManager).Wait();
            // Users are seeded after roles and permissions. Any role a user is given must already
            // exist through the role manager by the time this runs.
            SeedUsers(userManager, unitOfWork).Wait();
            // Device types are only staged here; SeedDeviceTypes calls AddRange and leaves saving
            // to the next line.
            SeedDeviceTypes(unitOfWork);
            // Writes the device types before settings groups are seeded, so the groups step runs
            // with the device type rows already in the database.
            unitOfWork.SaveChanges();
            // Seeded only after the device types have been saved.
            SeedDeviceSettingsGroups(unitOfWork);
            // Saving here puts the settings groups in the database before the settings themselves
            // are seeded.
            unitOfWork.SaveChanges();
            // The last seeding step runs after types and groups are both saved.
            SeedDeviceSettings(unitOfWork);
            // Final write; without it, the staged device settings would stay unsaved in the
            // context.
            unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Each entry pairs a display name and a Type code with a Pattern and firmware fields.
        /// Patterns are literal text except where IsRegex is true: only EYE-12 has it, and its
        /// pattern is an alternation that matches any of three names. Capability is a set of
        /// DeviceTypeCapability flags combined with bitwise OR. For example, Cynap Pure is built
        /// from the same flags as Cynap but without InstallFeaturePack and InstallSupportPack, and
        /// VZ-P38 lacks DeviceInfo and OSDMenu. Several entries share an FWType and FWTypeName,
        /// such as 6 with fb4_1ccd for VZ-3, VZ-9plus-3 and VZ-C12-3. FWGroup is 1 only for the
        /// three Cynap entries. The last entry is the only one with IsFallback true. It uses FWType
        /// and FWGroup of -1, an empty FWTypeName, and leaves Capability at its default.
        /// </summary>
        private void SeedDeviceTypes(IUnitOfWork unitOfWork)
        {
            //Add Initial Data for DeviceTypes
            var deviceTypes = new List<DeviceType>()
            {
                new DeviceType() {DisplayName = "VZ-3", Type = "VZ3", IsRegex = false, IsFallback= false, Pattern = "VZ3", RallaRen = true, FWTypeName="fb4_1ccd", FWType = 6, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-8plus-4", Type = "VZ8P_4", IsRegex = false, IsFallback= false, Pattern = "VZ8P-4", RallaRen = true, FWTypeName= "vz-8plus-4", FWType = 17, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-8light-4", Type = "VZ8L_4", IsRegex = false, IsFallback= false, Pattern = "VZ8L-4", RallaRen = true, FWTypeName= "vz-8light-4", FWType = 18, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-9plus", Type = "VZ9P", IsRegex = false, IsFallback= false, Pattern = "VZ9P", RallaRen = false, FWTypeName="fb3_sxga", FWType = 4, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-9plus-3", Type = "VZ9P_3", IsRegex = false, IsFallback= false, Pattern = "VZ9P-3", RallaRen = true, FWTypeName="fb4_1ccd", FWType = 6, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-9-4L", Type = "VZ9_4L", IsRegex = false, IsFallback= false, Pattern = "VZ9-4L", RallaRen = true, FWTypeName="vz-9-4l", FWType = 20, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-9-4F", Type = "VZ9_4F", IsRegex = false, IsFallback= false, Pattern = "VZ9-4F", RallaRen = true, FWTypeName="vz-9-4f", FWType = 21, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-3neo", Type = "VZ3_NEO", IsRegex = false, IsFallback= false, Pattern = "VZ-3neo", RallaRen = true, FWTypeName="vz-3neo", FWType = 24, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-8neo", Type = "VZ8_NEO", IsRegex = false, IsFallback= false, Pattern = "VZ-8neo", RallaRen = true, FWTypeName="vz-8neo", FWType = 25, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "vSolution Cam", Type = "VCAM", IsRegex = false, IsFallback= false, Pattern = "vCam", RallaRen = true, FWTypeName="vcam", FWType = 26, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-8neo+", Type = "VZ8_NEOP", IsRegex = false, IsFallback= false, Pattern = "VZ-8neoP", RallaRen = true, FWTypeName="vz-8neo+", FWType = 27, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },

                new DeviceType() {DisplayName = "VZ-27plus-2", Type = "VZ27P_2", IsRegex = false, IsFallback= false, Pattern = "VZ27P-II", RallaRen = false, FWTypeName="fb3_sxga", FWType = 4, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },

                new DeviceType() {DisplayName = "VZ-P18", Type = "VZP18", IsRegex = false, IsFallback= false, Pattern = "VZ-P18", RallaRen = true, FWTypeName="fb4_1ccd_t", FWType = 8, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-P38", Type = "VZP38", IsRegex = false, IsFallback= false, Pattern = "VZ-P38", RallaRen = true, FWTypeName="fb4_3ccd_t", FWType = 9, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  },

                new DeviceType() {DisplayName = "VZ-C6", Type = "VZC6", IsRegex = false, IsFallback= false, Pattern = "VZ-C6", RallaRen = true, FWTypeName="vz-c6", FWType = 19, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription  | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-C12-2", Type = "VZC12_2", IsRegex = false, IsFallback= false, Pattern = "VZ-C12-II", RallaRen = false, FWTypeName="fb3_sxga", FWType = 4, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-C12-3", Type = "VZC12_3", IsRegex = false, IsFallback= false, Pattern = "VZ-C12-3", RallaRen = true, FWTypeName="fb4_1ccd", FWType = 6, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-C32", Type = "VZC32", IsRegex = false, IsFallback= false, Pattern = "VZ-C32", RallaRen = false, FWTypeName="fb3", FWType = 3, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "VZ-C32-3", Type = "VZC32_3", IsRegex = false, IsFallback= false, Pattern = "VZ-C32-3", RallaRen = true, FWTypeName="fb4_3ccd", FWType = 7, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },

                new DeviceType() {DisplayName = "EYE-12", Type = "EYE12", IsRegex = true, IsFallback= false, Pattern = @"(EYE-12|I-12|SCB-12)", RallaRen = true, FWTypeName="eye12", FWType = 5, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },
                new DeviceType() {DisplayName = "EYE-14", Type = "EYE14", IsRegex = false, IsFallback= false, Pattern = "EYE-14", RallaRen = true, FWTypeName= "eye-14", FWType = 22, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },

                new DeviceType() {DisplayName = "VZ-C3D", Type = "VZC3D", IsRegex = false, IsFallback= false, Pattern = "VZ-3D1", RallaRen = true, FWTypeName="vz3d1", FWType = 16, FWGroup = 0, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate | DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.AddToWOLDevices | DeviceTypeCapability.DeviceInfo | DeviceTypeCapability.OSDMenu },

                new DeviceType() {DisplayName = "Cynap", Type = "CB1", IsRegex = false, IsFallback= false, Pattern = "CB1", RallaRen = true, FWTypeName="cb1", FWType = 23, FWGroup = 1, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate |
                    DeviceTypeCapability.FirmwareUpdateConnectedDevice | DeviceTypeCapability.SettingsBackup | DeviceTypeCapability.SettingsRestore | DeviceTypeCapability.SettingsTemplateCreate | DeviceTypeCapability.SettingsTemplateUpload |
                    DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.ChangeBoxNamen | DeviceTypeCapability.ResetEULA |
                    DeviceTypeCapability.ChangeBackground | DeviceTypeCapability.AddToWOLDevices |  DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.InstallSupportPack | DeviceTypeCapability.DownloadLogfile | DeviceTypeCapability.Reboot},

                new DeviceType() {DisplayName = "Cynap Core", Type = "CBC", IsRegex = false, IsFallback= false, Pattern = "CBC", RallaRen = true, FWTypeName="cbc", FWType = 28, FWGroup = 1, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate |
                    DeviceTypeCapability.FirmwareUpdateConnectedDevice | DeviceTypeCapability.SettingsBackup | DeviceTypeCapability.SettingsRestore | DeviceTypeCapability.SettingsTemplateCreate | DeviceTypeCapability.SettingsTemplateUpload |
                    DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.ChangeBoxNamen | DeviceTypeCapability.ResetEULA |
                    DeviceTypeCapability.ChangeBackground | DeviceTypeCapability.AddToWOLDevices |  DeviceTypeCapability.InstallFeaturePack | DeviceTypeCapability.InstallSupportPack | DeviceTypeCapability.DownloadLogfile | DeviceTypeCapability.Reboot},

                new DeviceType() {DisplayName = "Cynap Pure", Type = "CBP", IsRegex = false, IsFallback= false, Pattern = "CBP", RallaRen = true, FWTypeName="cbp", FWType = 29, FWGroup = 1, Capability = DeviceTypeCapability.PowerUp | DeviceTypeCapability.PowerDown | DeviceTypeCapability.WebInterface | DeviceTypeCapability.FirmwareUpdate |
                    DeviceTypeCapability.FirmwareUpdateConnectedDevice | DeviceTypeCapability.SettingsBackup | DeviceTypeCapability.SettingsRestore | DeviceTypeCapability.SettingsTemplateCreate | DeviceTypeCapability.SettingsTemplateUpload |
                    DeviceTypeCapability.ChangeDescription | DeviceTypeCapability.ChangeBoxNamen | DeviceTypeCapability.ResetEULA |
                    DeviceTypeCapability.ChangeBackground | DeviceTypeCapability.AddToWOLDevices | DeviceTypeCapability.DownloadLogfile | DeviceTypeCapability.Reboot},

                new DeviceType() {DisplayName = "Unknown", Type = "UNKNOWN", IsRegex = false, IsFallback= true, Pattern = "UNKNOWN", RallaRen = true, FWTypeName="", FWType = -1, FWGroup = -1},
            };
            // Adds the whole list to the repository in one call without saving; DoWork saves it
            // with its next SaveChanges call.
            unitOfWork.GetRepository<DeviceType>().AddRange(deviceTypes);
        }
    }
}
