/*
 * Tree of device settings groups. Each group has an optional parent, child groups, its own
 * settings and the device types it supports, with firmware, feature-pack and model requirements
 * per type. IsSupported first checks the group's own minimum and obsolete firmware versions, then
 * delegates to the matching DeviceSettingsGroupDeviceType entry. DeepTraverse walks the tree depth
 * first with a callback that can abort the walk. CopyTree builds a separate copy of the group
 * hierarchy with selection cleared.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Dal.Models
{
    [DebuggerDisplay("{Type, nq}, Childs: {ChildGroups != null ? ChildGroups.Count : 0, nq}")]
    public class DeviceSettingsGroup : BaseModel<DeviceSettingsGroup>
    {

        public DeviceSettingsGroup() { }

        public DeviceSettingsGroup(int sorting)
        {
            Sorting = sorting;
        }

        public DeviceSettingsGroupType Type { get; set; }

        [NotMapped]
        public string TypeString
        {
            get
            {
                // Uses the translated text when it is set, and otherwise falls back to the enum
                // name; an empty translation also falls back.
                if (string.IsNullOrEmpty(TypeStringValueTranslated))
                {
                    return Type.ToString();
                }

                return TypeStringValueTranslated;
            }
        }

        [NotMapped]
        public string TypeStringValueTranslated { get; set; }

        public int Sorting { get; set; }

        /// <summary>
        /// A new group requires this firmware version unless it is overwritten. IsSupported rejects
        /// any device whose firmware does not satisfy it.
        /// </summary>
        public string RequiredFWVersion { get; set; } = "1.32g";

        public CBFeaturePack RequiredFeaturePacks { get; set; }

        public string ObsoleteSinceFWVersion { get; set; }

        public int? DeviceSettingsGroupId { get; set; }
        [ForeignKey("DeviceSettingsGroupId")]
        public virtual DeviceSettingsGroup Parent { get; set; }

        public virtual ICollection<DeviceSetting> Settings { get; set; }

        public virtual ICollection<DeviceSettingsGroup> ChildGroups { get; set; }

        public virtual ICollection<DeviceSettingsGroupDeviceType> SupportedDeviceTypes { get; set; }



        /// <summary>
        /// Selection state that is not stored in the database; CopyTree resets it to false on each
        /// copied group.
        /// </summary>
        [NotMapped]
        public bool Selected { get; set; }

        #region Helper methods

        /// <summary>
        /// Adds an entry with only Group and TypeId set, leaving firmware, feature pack and models
        /// at their defaults. Existing entries are not checked, so repeated calls add duplicates
        /// for the same type.
        /// </summary>
        public void AddSupportedDeviceType(DeviceType deviceType)
        {
            if (SupportedDeviceTypes == null)
            {
                SupportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
            }

            SupportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType() { Group = this, TypeId = deviceType.Id });
        }

        /// <summary>
        /// Removes only the first entry with a matching TypeId. It does nothing when the collection
        /// is null or no entry matches.
        /// </summary>
        public void RemoveSupportedDeviceType(DeviceType deviceType)
        {
            var groupDeviceType = SupportedDeviceTypes?.FirstOrDefault(x => x.TypeId == deviceType.Id);

            if (groupDeviceType != null)
            {
                SupportedDeviceTypes.Remove(groupDeviceType);
            }
        }

        public DeviceSettingsGroupDeviceType AddSupportedDeviceType(DeviceType deviceType, string fwVersion, CBFeaturePack requiredFeaturePack = CBFeaturePack.None, IEnumerable<string> requiredModels = null)
        {

            if (SupportedDeviceTypes == null)
            {
                SupportedDeviceTypes = new List<DeviceSettingsGroupDeviceType>();
            }

            // RequiredFWVersion is always set to fwVersion. When a feature pack is required, the
            // same version is also recorded as the version since which the pack is required.
            var groupDeviceType = new DeviceSettingsGroupDeviceType() { Group = this, TypeId = deviceType.Id, RequiredFWVersion = fwVersion, RequiredFeaturePack = requiredFeaturePack };
            if (requiredFeaturePack != CBFeaturePack.None)
            {
                groupDeviceType.FeaturePackRequiredSinceFWVersion = fwVersion;
            }

            if (requiredModels != null && requiredModels.Any())
            {
                // Duplicate model names are dropped and the rest are sorted before joining. For
                // example, ["B","A","B"] becomes "A", MODEL_SEP, "B". A null or empty list leaves
                // RequiredModels unset.
                groupDeviceType.RequiredModels = string.Join(DeviceSettingsGroupDeviceType.MODEL_SEP, requiredModels.Distinct().OrderBy(x => x));
            }

            SupportedDeviceTypes.Add(groupDeviceType);

            // Returns the new entry so the caller can adjust it further.
            return groupDeviceType;
        }

        public void DeepTraverse(GroupNodeTraversed actionDelegate)
        {
            // Entry point for the walk; the abort result of the recursive overload is discarded.
            DeepTraverse(this, actionDelegate);
        }

        /// <summary>
        /// Pre-order walk: the delegate sees a group before its children. A true result stops the
        /// whole walk, because true is passed up through every caller and skips the remaining
        /// siblings at each level. A null delegate visits every node with no effect, and a group
        /// with null ChildGroups is treated as a leaf.
        /// </summary>
        bool DeepTraverse(DeviceSettingsGroup group, GroupNodeTraversed preDelegate)
        {
            bool signalAbort = false;

            if (preDelegate != null)
            {
                signalAbort = preDelegate.Invoke(group);
            }

            if (group.ChildGroups == null || signalAbort)
            {
                return signalAbort;
            }

            foreach (var child in group.ChildGroups)
            {
                signalAbort = DeepTraverse(child, preDelegate);
                if (signalAbort)
                {
                    return true;
                }
            }

            return signalAbort;
        }

        #endregion


        public DeviceSettingsGroup CopyTree()
        {
            // The memberwise copy shares Id, Parent, SupportedDeviceTypes and the other references
            // with the original. Only Settings and ChildGroups are rebuilt below, so a copied
            // child's Parent still points at the original parent group.
            DeviceSettingsGroup clone = (DeviceSettingsGroup)this.MemberwiseClone();
            clone.Selected = false;
            // Null ChildGroups on the original becomes an empty list on the copy.
            clone.ChildGroups = new List<DeviceSettingsGroup>();
            // A new list holding the same DeviceSetting objects: adding or removing settings in
            // the copy leaves the original untouched, but editing a setting affects both.
            clone.Settings = this.Settings != null ? new List<DeviceSetting>(this.Settings) : null;

            if (this.ChildGroups != null)
            {
                foreach (var child in this.ChildGroups)
                {
                    clone.ChildGroups.Add(child.CopyTree());
                }
            }

            return clone;
        }

        /// <summary>
        /// Determines, if this group is supported for the device specific FW
        /// </summary>
        /// <param name="fw"></param>
        /// <returns>True, if requiered FW is met.</returns>
        public bool IsSupported(int deviceTypeId, string fw, CBFeaturePack cBFeaturePack, string model)
        {
            // The group's own firmware window is checked before the per-type entry, so an obsolete
            // or too-new requirement rejects every device type.
            if (this.RequiredFWVersion.IsLessEqualThan(fw) == false || IsObsolete(fw))
            {
                return false;
            }

            // Only the first entry for the type id is used. A null collection or a missing entry
            // means the device type is unsupported.
            var supportedDeviceType = SupportedDeviceTypes?.FirstOrDefault(x => x.TypeId == deviceTypeId);
            if (supportedDeviceType == null)
            {
                return false;
            }

            return supportedDeviceType.IsSupported(fw, cBFeaturePack, model);
        }


        public bool IsObsolete(string devicesFWversion)
        {
            // A null or empty ObsoleteSinceFWVersion means the group never becomes obsolete.
            if (string.IsNullOrEmpty(this.ObsoleteSinceFWVersion))
            {
                return false;
            }

            // The group is obsolete once the device firmware compares greater than or equal to
            // ObsoleteSinceFWVersion through IsGreaterEqualThan, so the boundary version itself
            // already counts as obsolete.
            return devicesFWversion.IsGreaterEqualThan(ObsoleteSinceFWVersion);
        }
    }
}
