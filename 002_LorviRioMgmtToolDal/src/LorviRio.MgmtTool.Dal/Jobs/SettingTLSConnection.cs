/*
 * Creates a Security_TLSConnection settings group under the existing Security group, links it to
 * the CB1, CBC and CBP device types, and puts a backend tls_1_0_support setting in it. The new
 * group's id is taken from the tracked entity before any save and is reused for the link rows and
 * the setting. For that reason the group is attached before its id is read.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class SettingTLSConnection : OneTimeJob
    {
        public override Guid JobId => Guid.Parse("64C30C35-7AB9-40FE-B120-5732A1DC2A31");
        public override DateTime DateOfCoding => new DateTime(2019, 11, 13, 12, 28, 00);

        public SettingTLSConnection(ILogger<SettingTLSConnection> logger) : base(logger)
        {
        }

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var repoSettingsGroups = unitOfWork.GetRepository<DeviceSettingsGroup>();

            // All groups are loaded with ChildGroups so that the new group can be added to its
            // parent's collection. The Security group is then picked in memory, and
            // ChildGroups.Add below needs it to exist.
            var sgParent = repoSettingsGroups.GetAll(false, src => src.Include(s => s.ChildGroups), false).FirstOrDefault(x => x.Type == DeviceSettingsGroupType.Security);
            var sgNew = new DeviceSettingsGroup()
            {
                Type = DeviceSettingsGroupType.Security_TLSConnection,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None,
                RequiredFWVersion = "1.34g",
            };
            sgParent.ChildGroups.Add(sgNew);
            repoSettingsGroups.Attach(sgNew, EntityState.Unchanged);
            // sgId is the only key the new group has at this point. Every GroupId set below refers
            // to it.
            var sgId = repoSettingsGroups.GetTemporaryId(sgNew);

            // Only the three CB codes match, so CPP is not linked to this group.
            Func<DeviceType, bool> dtCbAll = x => x.Type.Equals("CB1") || x.Type.Equals("CBC") || x.Type.Equals("CBP");
            var dtTypes = unitOfWork.GetRepository<DeviceType>().GetAll(true, null, true).Where(dtCbAll);
            var dtsgTypes = new System.Collections.Generic.List<DeviceSettingsGroupDeviceType>();
            foreach (var dt in dtTypes)
            {
                dtsgTypes.Add(new DeviceSettingsGroupDeviceType() { GroupId = sgId, TypeId = dt.Id });
            }
            // If no device type matches, SupportedDeviceTypes is left unchanged and is not
            // replaced with an empty list.
            if (dtsgTypes.Count > 0)
            {
                sgNew.SupportedDeviceTypes = dtsgTypes;
            }

            // TLSConnection:
            var repoSettings = unitOfWork.GetRepository<DeviceSetting>();
            // The setting uses sgId as its GroupId, so it belongs to the new TLS group rather than
            // to the Security parent.
            repoSettings.Insert(new DeviceSetting()
            {
                Key = DeviceSettingType.tls_1_0_support.ToString(),
                Type = DeviceSettingType.tls_1_0_support,
                GroupId = sgId,
                Source = SettingSource.Backend
            });
        }
    }
}
