/*
 * Holds a device's settings values and the files that travel with them. The path constants name
 * file entries inside the pack. The constructor can seed the three settings-file entries,
 * GetContainedGroups reports which setting groups are present, and RemoveDynamicFiles drops
 * background, wallpaper and certificate entries.
 */
using System.Collections.Generic;
using System.Linq;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;

namespace LorviRio.MgmtTool.Api.Models
{
    public class DeviceSettingsPack
    {
        public static readonly string PATH_TO_BACKEND_SETTINGS = "data/settings/settings.xml";
        public static readonly string PATH_TO_FRONTEND_SETTINGS = "data/settings/extra/frontendSettings";
        public static readonly string PATH_TO_CUSTOM_UI_SETTINGS = "data/settings/extra/customUiSettings";

        // the definition (name) of these can vary depending on device name or other settings
        public static readonly string PATH_TO_BACKGROUND = "data/background.jpg";
        public static readonly string PATH_TO_CERTIFICATES = "data/certificates/";
        public static readonly string PATH_TO_V_MEETING_WALLPAPER = "data/settings/extra/vMeetingCustomWallpaper";

        /// <summary>
        /// With addSettingsFiles, the three settings entries are added by name only, so their
        /// Content stays null until it is filled in.
        /// </summary>
        public DeviceSettingsPack(bool addSettingsFiles = false)
        {
            Settings = new List<DeviceSettingValue>();
            Files = new List<DeviceSettingsFile>();

            if (addSettingsFiles)
            {
                Files.Add(new DeviceSettingsFile()
                {
                    Name = PATH_TO_BACKEND_SETTINGS,
                });
                Files.Add(new DeviceSettingsFile()
                {
                    Name = PATH_TO_FRONTEND_SETTINGS,
                });
                Files.Add(new DeviceSettingsFile()
                {
                    Name = PATH_TO_CUSTOM_UI_SETTINGS,
                });
            }
        }

        public bool IsTemplate { get; set; }

        public List<DeviceSettingValue> Settings { get; set; }

        public List<DeviceSettingsFile> Files { get; private set; }

        private HashSet<DeviceSettingsGroupType> _containedGroups;

        /// <summary>
        /// Computed once and cached, so settings added or removed after the first call are not
        /// reflected. Each setting must have a Setting with a Group. Each group type appears once.
        /// </summary>
        public HashSet<DeviceSettingsGroupType> GetContainedGroups()
        {
            if (_containedGroups == null)
            {
                _containedGroups = new HashSet<DeviceSettingsGroupType>();
                if (Settings != null)
                {
                    foreach (var setting in Settings)
                    {
                        if (!_containedGroups.Contains(setting.Setting.Group.Type))
                        {
                            _containedGroups.Add(setting.Setting.Group.Type);
                        }
                    }
                }
            }

            return _containedGroups;
        }

        public void RemoveDynamicFiles()
        {
            // Background and wallpaper match whole names ignoring case; certificates match by
            // case-sensitive prefix. "DATA/BACKGROUND.JPG" and "data/certificates/ca.pem" are
            // removed, while "Data/Certificates/ca.pem" is kept. Each Name must be non-null for
            // the prefix test.
            Files.RemoveAll((f) =>
                string.Compare(f.Name, PATH_TO_BACKGROUND, ignoreCase: true) == 0 ||
                string.Compare(f.Name, PATH_TO_V_MEETING_WALLPAPER, ignoreCase: true) == 0 ||
                f.Name.StartsWith(PATH_TO_CERTIFICATES));
        }

        /// <summary>
        /// The Value of the first administrator password setting, or null when there is none;
        /// Settings must not be null here.
        /// </summary>
        public string AdminPassword => Settings.FirstOrDefault(x => x.Setting.Type == DeviceSettingType.AdministratorRoleSettingsPassword)?.Value;
    }
}
