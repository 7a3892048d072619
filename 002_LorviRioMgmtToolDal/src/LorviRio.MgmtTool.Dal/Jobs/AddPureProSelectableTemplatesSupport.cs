/*
 * Extends each settings group that supports the CBC device type so that it also supports the CPP
 * device type, except groups of type LogLevel_Groupwork. DoWork looks up the CPP type, loads all
 * settings groups with their supported-type links, collects the CBC groups in a first pass, and
 * adds one new link row to each of them in a second pass. The CPP type must already be stored, for
 * example by AddVZUHDandCynapPureProDeviceTypes. No save call is made here.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class AddPureProSelectableTemplatesSupport: OneTimeJob
    {
        public override Guid JobId => Guid.Parse("0331D157-5D24-48DF-99B0-9D5B2A784A21");
        public override DateTime DateOfCoding => new DateTime(2019, 12, 20, 10, 48, 00);

        public AddPureProSelectableTemplatesSupport(ILogger<AddPureProSelectableTemplatesSupport> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repo = unitOfWork.GetRepository<DeviceType>();
            var pureProType = repo.Find(dt => dt.Type == "CPP");

            var repoDSG = unitOfWork.GetRepository<DeviceSettingsGroup>();
            // ThenInclude loads the DeviceType behind each link, so that t.Type.Type can be
            // compared with "CBC" below; the type code is read through this navigation, not
            // through TypeId.
            var allGroups = repoDSG.GetAll(false, src => src
                .Include(s => s.ChildGroups)
                .Include(s => s.SupportedDeviceTypes).ThenInclude(s => s.Type), false);
            // Groups are gathered first and changed afterwards because adding to
            // group.SupportedDeviceTypes inside the inner loop would alter the collection that
            // loop is enumerating.
            var cynapProGroups = new List<DeviceSettingsGroup>();
            foreach (var group in allGroups)
            {
                foreach (var t in group.SupportedDeviceTypes)
                {
                    if (t.Type.Type == "CBC")
                    {
                        cynapProGroups.Add(group);
                    }
                }
            }
            foreach (var group in cynapProGroups)
            {
                if(group.Type != DeviceSettingsGroupType.LogLevel_Groupwork)
                {
                    // Both the navigations and the key ids are set, so the link carries the group
                    // and the CPP type either way it is resolved.
                    group.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType()
                    {
                        Type = pureProType,
                        Group = group,
                        GroupId = group.Id,
                        TypeId = pureProType.Id
                    });
                }
            }
        }
    }
}
