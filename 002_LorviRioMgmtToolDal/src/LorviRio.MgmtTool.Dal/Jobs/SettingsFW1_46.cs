/*
 * Creates three new settings groups that require firmware "1.46a": Security_ReverseShell and
 * Security_AdminMessages under the Security group, and Output_UserInterfaceScaling under the
 * Output group. Each new group is linked to whichever of the device types CBP, CBC, CB1, CPP and
 * CCP exist. The LibPurple and LibNice log-level groups are marked obsolete from "1.46a", and four
 * settings are added to the new groups. New group Ids are counted up from the largest existing Id,
 * and groups are registered as Added before their links and settings are attached.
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
    /// Add the group "Reverse Shell" with settings reverse_shell_enabled and reverse_shell_port.
    /// the group support CBP, CBC, CB1, CPP, CCP from 1.46a.
    /// Add the group "User Interface Scaling" with settings uiScalingSize(Recommend/Small/Medium/Large/ExtraLarge) from 1.46a.
    /// Add the group "Admin Message" with setting admin_message_enabled from 1.46a.
    /// Also set the group "LibPurple Log Level" and "LibNice Log Level" obsolete since 1.46a.
    /// </summary>
    public class SettingsFW1_46 : OneTimeJob
    {
        #region Overrides of OneTimeJob
        public SettingsFW1_46(ILogger<SettingsFW1_46> logger) : base(logger) { }

        /// <inheritdoc />
        public override Guid JobId => Guid.Parse("1cba91a3-bd44-462a-842a-bc9396dcf55d");

        /// <inheritdoc />
        public override DateTime DateOfCoding => new DateTime(2021, 02, 17, 7, 32, 0);

        /// <inheritdoc />
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            var groupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            var settingRepo = unitOfWork.GetRepository<DeviceSetting>();
            var groups = groupRepo.GetAll(false, s => s.Include(s => s.ChildGroups));

            // New Ids continue from the current maximum, with maxId incremented before each use.
            // If the largest existing group Id is 120, the three groups below get 121, 122 and 123
            // in creation order.
            var maxId = groups.Max(x => x.Id);
            // First throws InvalidOperationException if the Security or Output parent group is
            // missing.
            var securityGroup = groups.First(x => x.Type == DeviceSettingsGroupType.Security);
            var outputGroup = groups.First(x => x.Type == DeviceSettingsGroupType.Output);

            var devTypeRepo = unitOfWork.GetRepository<DeviceType>();
            var allDevTypes = devTypeRepo.GetAll(true, null, true);

            var typesToFilterFrom = new[] { "CBP", "CBC", "CB1", "CPP", "CCP" };
            // Where is lazy: the filter runs when the foreach below enumerates it, and type names
            // without a row yield no link.
            var filteredDevTypes = allDevTypes.Where(x => typesToFilterFrom.Contains(x.Type));

            DeviceSettingsGroup group1 = new DeviceSettingsGroup(++maxId)
            {
                RequiredFWVersion = "1.46a",
                Type = DeviceSettingsGroupType.Security_ReverseShell,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };

            // Adding the group to its parent's ChildGroups places it in the hierarchy. Attach with
            // EntityState.Added then makes EF Core treat it as a new row to insert.
            securityGroup.ChildGroups.Add(group1);

            groupRepo.Attach(group1, Microsoft.EntityFrameworkCore.EntityState.Added);
            DeviceSettingsGroup group2 = new DeviceSettingsGroup(++maxId)
            {
                RequiredFWVersion = "1.46a",
                Type = DeviceSettingsGroupType.Output_UserInterfaceScaling,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };

            outputGroup.ChildGroups.Add(group2);

            groupRepo.Attach(group2, Microsoft.EntityFrameworkCore.EntityState.Added);
            DeviceSettingsGroup group3 = new DeviceSettingsGroup(++maxId)
            {
                RequiredFWVersion = "1.46a",
                Type = DeviceSettingsGroupType.Security_AdminMessages,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };

            securityGroup.ChildGroups.Add(group3);

            groupRepo.Attach(group3, Microsoft.EntityFrameworkCore.EntityState.Added);

            // The link lists start empty and are filled in the same loop, so all three groups end
            // up with the same set of device types.
            group1.SupportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
            group2.SupportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
            group3.SupportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();

            foreach (var item in filteredDevTypes)
            {
                // Each link sets the Group navigation but only the TypeId of the device type, not
                // its DeviceType navigation.
                group1.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = group1, TypeId = item.Id });
                group2.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = group2, TypeId = item.Id });
                group3.SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = group3, TypeId = item.Id });
            }

            var obsoletingGroup = groups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.LogLevel_LibPurple);
            var obsoletingGroup2 = groups.FirstOrDefault(x => x.Type == DeviceSettingsGroupType.LogLevel_LibNice);
            // The chained assignment sets ObsoleteSinceFWVersion to "1.46a" on both log-level
            // groups in one statement.
            obsoletingGroup2.ObsoleteSinceFWVersion = obsoletingGroup.ObsoleteSinceFWVersion = "1.46a";

            settingRepo.AddRange(new DeviceSetting[]
            {
                new DeviceSetting
                {
                    // Settings reference the new groups through the Group navigation. The
                    // reverse-shell settings go to group1, uiScalingSize (source CustomUI) to
                    // group2, and admin_message_enabled to group3.
                    Group = group1,
                    Type = DeviceSettingType.reverse_shell_enabled,
                    Key = "reverse_shell_enabled",
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Group = group1,
                    Type = DeviceSettingType.reverse_shell_port,
                    Key = "reverse_shell_port",
                    Source = SettingSource.Backend
                },
                new DeviceSetting
                {
                    Group = group2,
                    Type = DeviceSettingType.uiScalingSize,
                    Key = "uiScalingSize",
                    Source = SettingSource.CustomUI
                },
                new DeviceSetting
                {
                     Group = group3,
                     Type = DeviceSettingType.admin_message_enabled,
                     Key = "admin_message_enabled",
                     Source = SettingSource.Backend
                }
            });
        }
        #endregion
    }
}
