/*
 * Decides per device whether a firmware-gated feature applies, by comparing the device's FWVersion
 * text against fixed thresholds, in some methods after also checking the device family or type
 * name. The methods share no state and can be called in any order. Most use string.CompareTo,
 * which compares the version text with the current culture rather than numerically, so for example
 * "1.46e" sorts after "1.46" and counts as reaching it.
 */
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Enums;
using System;
using LorviRio.MgmtTool.Shared.Helpers.Extensions;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class FWHelper
    {
        public const string PF4_MODEL = "lorvirio pf4";
        public const string PF5_MODEL = "lorvirio pf5";

        /// <summary>
        /// True for a RallaRen V2 device type at firmware 1.44a or later, or for a PF4/PF5 device
        /// at 1.50a or later; the threshold is the receiver, so "&lt;= 0" means FWVersion is at or
        /// above it.
        /// </summary>
        public static bool CanRollbackSettings(Device device)
        {
            return (device.DeviceType.RallaRenVersion == RallaRenVersion.V2
                && "1.44a".CompareTo(device.FWVersion) <= 0)
                || (device.IsPF4OrPF5 &&"1.50a".CompareTo(device.FWVersion) <= 0);
        }
        public static bool NeedsWlanRegion(Device device)
        {
            return device.FWVersion.CompareTo("1.34") < 0;
        }
        public static bool LowerThan1_32g(Device device)
        {
            return device.FWVersion.CompareTo("1.32g") < 0;
        }
        public static bool HigherOrEqualThan1_46(Device device)
        {
            return device.FWVersion.CompareTo("1.46") >= 0;
        }

        public static bool HigherOrEqualThan1_48(Device device)
        {
            return device.FWVersion.CompareTo("1.48") >= 0;
        }

        public static bool SupportsAdminMessages(this Device device)
        {
            return device.FWVersion.CompareTo("1.46e") >= 0;
        }
        public static bool SupportsPresentingModeDetection(this Device device)
        {
            return device.FWVersion.CompareTo("1.48a") >= 0;
        }

        public static bool SupportsSubComponentFWUpdate(this Device device)
        {
            if(device.DeviceType?.Type != "CVB")
            {
                return false;
            }
            return "1.64a".IsLessEqualThan(device.FWVersion);
        }

        /// <summary>
        /// Strictly above 1.10, so exactly "1.10" gives false; a null FWVersion also gives false
        /// because any string compares above null.
        /// </summary>
        internal static bool HasSSL(this Device device)
        {
            return "1.10".CompareTo(device.FWVersion) < 0;
        }
        public static bool VZHasLimittedSettingsTemplates(Device device)
        {
            return "1.43g".CompareTo(device.FWVersion) <= 0;
        }

        /// <summary>
        /// Both ends are exclusive: "1.50" gives true, while "1.48a" and "1.52a" give false.
        /// </summary>
        public static bool IsCCPsLectureCaputureWorkaround(string version)
        {
            return "1.48a".CompareTo(version) < 0 && version.CompareTo("1.52a") < 0;
        }

        private static bool IsRaucbSupportedOnCB(string version)
        {
           return "1.56a".IsLessEqualThan(version);
        }
        /// <summary>
        /// A device reporting as CB uses the CB threshold even if it also reports as VZ2; any other
        /// device gets false.
        /// </summary>
        public static bool IsRaucSupported(Device device)
        {
            if (device.IsCB)
            {
                return IsRaucbSupportedOnCB(device.FWVersion);
            }
            if (device.IsVZ2)
            {
                return IsRaucbSupportedOnVZ(device.FWVersion);
            }
            return false;
        }

        private static bool IsRaucbSupportedOnVZ(string version)
        {
            return "1.50a".IsLessEqualThan(version);
        }

        /// <summary>
        /// All three must hold: the CB family, a CPM or CBP type name, and firmware 1.58c or later.
        /// </summary>
        public static bool SupportsHdmiAutoOff(this Device device)
        {
            if(!device.IsCB)
            {
                return false; 
            }
            var type = device.DeviceType.Type;
            if(type != "CPM" && type != "CBP")
            {
                return false;
            }
            
            return "1.58c".IsLessEqualThan(device.FWVersion);
        }

        internal static bool SupportsBusyResponse(Device device)
        {
            return "2.63z".IsLessEqualThan(device.FWVersion);
        }

        public static bool SupportsWlanIpAsPush(Device device)
        {
            return "1.64".IsLessEqualThan(device.FWVersion);
        }
    }
}
