/*
 * Gives the device type "CCP" the same settings-group support that "CBC" has. It looks up the CCP
 * row, then loads every settings group with its child groups and device-type links, and collects
 * the groups that qualify. It then appends a CCP link to each qualifying group that does not
 * already have one. No save call is made here, so the changes stay on the loaded entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Adds the Cynap Core Pro device type to all settings group previously supporting the CBC device type.
    /// </summary>
    public class AddCoreProSelectableTemplatesSupport : OneTimeJob
    {
        public override Guid JobId
        {
            get
            {
                return Guid.Parse("0334D157-5D24-48DF-99B0-9D5B2A784A22");
            }
        }

        public override DateTime DateOfCoding => new DateTime(2021, 2, 11, 10, 51, 0);

        public AddCoreProSelectableTemplatesSupport(ILogger<AddCoreProSelectableTemplatesSupport> logger) : base(logger)
        {

        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            // The CCP row is expected to exist already; AddCynapCoreProDeviceTypes inserts it, and
            // its Id is read later for every new link.
            DeviceType ccpDeviceType = deviceTypeRepo.Find(dt => dt.Type == "CCP");

            DeviceSettingsGroupDeviceType deviceType = new DeviceSettingsGroupDeviceType();
            deviceType.Type = ccpDeviceType;
            var repo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            // ThenInclude loads each link's DeviceType so the "CBC" check below can read
            // supportedDeviceType.Type.Type.
            var groupsWithSupport = repo.GetAll(false, src => src.Include(s => s.ChildGroups)
                .Include(s => s.SupportedDeviceTypes)
                .ThenInclude(s => s.Type));

            var allRelevantGroups = new List<DeviceSettingsGroup>();

            // A group qualifies when any of its links has type "CBC", or when a link's Group is of
            // type Input_HDMI1. A group with several matching links is added once per match, so
            // allRelevantGroups can hold the same group more than once.
            foreach (var group in groupsWithSupport)
            {
                foreach (var supportedDeviceType in group.SupportedDeviceTypes)
                {
                    if (supportedDeviceType.Type.Type == "CBC")
                    {
                        allRelevantGroups.Add(group);
                    }

                    if (supportedDeviceType.Group.Type == DeviceSettingsGroupType.Input_HDMI1)
                    {
                        allRelevantGroups.Add(group);
                    }
                }
            }

            foreach (var settingGroup in allRelevantGroups)
            {
                // LogLevel_Groupwork groups are skipped. The Any check also absorbs repeated
                // entries: once a CCP link with this GroupId and TypeId has been added, a later
                // entry for the same group finds it and adds nothing, and so does a rerun on
                // groups already linked.
                if (settingGroup.Type != DeviceSettingsGroupType.LogLevel_Groupwork
                    && !settingGroup.SupportedDeviceTypes.Any(x => x.GroupId == settingGroup.Id && x.TypeId == ccpDeviceType.Id))
                {
                    _logger.LogTrace("Adding DeviceSettingsGroupDeviceType({groupId}, {typeId})", settingGroup.Id, ccpDeviceType.Id);
                    settingGroup.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType()
                    {
                        Type = ccpDeviceType,
                        Group = settingGroup,
                        GroupId = settingGroup.Id,
                        TypeId = ccpDeviceType.Id
                    });
                }

            }
        }
    }
}
