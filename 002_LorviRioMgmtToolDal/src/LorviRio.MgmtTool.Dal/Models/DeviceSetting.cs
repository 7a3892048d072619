using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Dal.Models
{
    [DebuggerDisplay("{Key, nq}, {Source, nq}, {Type, nq}")]
    public class DeviceSetting : BaseModel<DeviceSetting>
    {

        public string Key { get; set; }

        public DeviceSettingType Type { get; set; }

        public SettingSource Source { get; set; }

        [MaxLength(16)]
        public string RequiredFWVersion { get; set; }

        [MaxLength(16)]
        public string ObsoleteSinceFWVersion { get; set; }

        public int GroupId { get; set; }
        public virtual DeviceSettingsGroup Group { get; set; }

        /// <summary>
        /// Filters settings based on device firmware version. Returns true if the device's firmware
        /// version is greater than or equal to the required firmware version.
        /// </summary>
        /// <param name="fw">Firmware version</param>
        /// <returns>True, if firmware version requirement is met.</returns>
        public bool IsSupported(string fw)
        {
            // The firmware must be at least RequiredFWVersion when one is set. An empty
            // requirement means no minimum, but the obsolete check below still applies.
            if ((!string.IsNullOrEmpty(this.RequiredFWVersion) && !fw.IsGreaterEqualThan(this.RequiredFWVersion)) || IsObsolete(fw))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A setting is obsolete from ObsoleteSinceFWVersion onward. So the supported range is from
        /// RequiredFWVersion up to, but not including, ObsoleteSinceFWVersion. An empty value means
        /// it is never obsolete.
        /// </summary>
        public bool IsObsolete(string devicesFWversion)
        {
            if (string.IsNullOrEmpty(this.ObsoleteSinceFWVersion))
            {
                return false;
            }

            return devicesFWversion.IsGreaterEqualThan(ObsoleteSinceFWVersion);
        }
    }
}
