/*
 * Turns on the SettingsTemplateCreate and SettingsTemplateUpload capability flags for a fixed list
 * of nine device types. It loads the matching rows and writes each one back through
 * InsertOrUpdate.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Adds settings DeviceTypeCapability for the set of devices in typesToSetPF1SelectableTemplatesSupport.
    /// </summary>
    public class AddPF1SelectableTemplatesSupport : OneTimeJob
    {
        public AddPF1SelectableTemplatesSupport(ILogger<AddPF1SelectableTemplatesSupport> logger) : base (logger)
        { 
        }

        public override Guid JobId {
            get
            { 
                return Guid.Parse("aa6e8826-cde2-4242-ad61-182684d86920");
            }
        }

        public override DateTime DateOfCoding => new DateTime(2021, 1, 19, 9, 9, 0);
        
        /// <summary>
        /// Adds to the mentioned device types the DeviceTypeCapability for SettingsTemplateCreate and SettingsTemplateUpload
        /// </summary>
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            // Matching is on the exact Type string; a name listed here with no row in the table is
            // simply not matched, and no row is created for it.
            string[] typesToSetPF1SelectableTemplatesSupport = { "VZ8P_4", "VZ8L_4", "VZ9_4L", "VZ9_4F", "VZ3_NEO", "VZ8_NEO", "VZ8_NEOP", "VZC6", "EYE14" };
            var updateFeaturePackDeviceTypes = deviceTypeRepo.Where(x => typesToSetPF1SelectableTemplatesSupport.Contains(x.Type), false).ToList();

            foreach (var tempCapability in updateFeaturePackDeviceTypes)
            {
                // Bitwise OR keeps every flag already set and makes the job repeatable: a row that
                // already has both flags ends up unchanged.
                tempCapability.Capability |= DeviceTypeCapability.SettingsTemplateCreate;
                tempCapability.Capability |= DeviceTypeCapability.SettingsTemplateUpload;
                // Each changed row is handed back to the repository one at a time inside the loop.
                deviceTypeRepo.InsertOrUpdate(tempCapability);
            }
        }
    }
}
