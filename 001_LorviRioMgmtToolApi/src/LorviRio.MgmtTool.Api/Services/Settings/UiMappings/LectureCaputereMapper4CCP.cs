using System;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Api.Services.Settings.UiMappings
{
    /// <summary>
    /// Avoids CCP3 nomenclature ('Lecture' and 'Capture' are equal). MgmtTool only treats (and stores) settings as 'Capture'.
    /// Methods on UI RENAME those iconic groups to 'Lecture', wrongly....
    /// Get(Persist) those back to 'Capture'
    /// </summary>
    public class LectureCaputereMapper4CCP : IDeviceSettingsGroupMapping
    {
        public bool IsRelevant(string fw, string deviceType, MappingDirection direction)
        {
            // The same rule holds for both directions: device type exactly "CCP" and firmware
            // 1.52a or later.
            return "CCP".Equals(deviceType) && fw.IsGreaterEqualThan("1.52a");
        }

        public DeviceSettingsGroupType Map(DeviceSettingsGroupType group, MappingDirection direction)
        {
            // Every direction other than FromUI is handled as mapping toward the UI.
            if (direction == MappingDirection.FromUI)
            {
                return MapFromUi(group);
            }

            return MapToUi(group);
        }

        /// <summary>
        /// MgmtTool to UI
        /// Desired: Capture->Lecture
        /// </summary>
        /// <param name="group">Current type in MgmtTool</param>
        /// <returns>Type to be used on UI</returns>
        private DeviceSettingsGroupType MapToUi(DeviceSettingsGroupType group)
        {
            // Only Capture is renamed, so MapFromUi turns it back to Capture on a round trip.
            if (group == DeviceSettingsGroupType.Capture)
            {
                return DeviceSettingsGroupType.Lecture;
            }

            return group;
        }
        
        
        /// <summary>
        /// UI to Mgmt
        /// Desired: Lecture->Capture
        /// </summary>
        /// <param name="group">Current temporal type on UI</param>
        /// <returns>Type to be used in further processing</returns>
        private DeviceSettingsGroupType MapFromUi(DeviceSettingsGroupType group)
        {
            // Lecture from the UI always becomes Capture, so only Capture reaches further
            // processing.
            if (group == DeviceSettingsGroupType.Lecture)
            {
                return DeviceSettingsGroupType.Capture;
            }

            return group;
        }
    }
}
