/*
 * Holds read-only details of one settings backup, all set once through the constructor.
 * FeaturePack may be null.
 */
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// A settings-backup of a device, stored in the local settings directory
    /// </summary>
    public class SettingsFile
    {
        /// <summary>
        /// No argument is checked, so null values are stored as given.
        /// </summary>
        public SettingsFile(string deviceId, DateTime created, string fwVersion, CBFeaturePack? featurePack, string path)
        {
            DeviceId = deviceId;
            Created = created;
            FWVersion = fwVersion;
            FeaturePack = featurePack;
            Path = path;
        }

        public string DeviceId { get; }

        public DateTime Created { get; }

        public string FWVersion { get; }

        public CBFeaturePack? FeaturePack { get; }

        public string Path { get; }
    }
}
