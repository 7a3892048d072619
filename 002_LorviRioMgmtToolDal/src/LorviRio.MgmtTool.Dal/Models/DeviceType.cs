using System.Collections.Generic;
using System.Diagnostics;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Interfaces;

namespace LorviRio.MgmtTool.Dal.Models
{
    /// <summary>
    /// The debugger shows Type without quotes, the same value that Key returns.
    /// </summary>
    [DebuggerDisplay("{Type, nq}")]
    public class DeviceType : BaseModel<DeviceType>, ILogicKey
    {
        public string DisplayName { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Regex expression which can be used during provisioning to map the hardware-achieved values to this device type.
        /// Will be checked against hardware-achieved value, reported during hardware enumeration by auto finder (e.g. UPnP).
        /// </summary>
        /// <example>^FV[^/]+\/DOC$</example>
        public string Pattern { get; set; }

        /// <summary>
        /// Whether the Pattern is a regex or a simple string.
        /// </summary>
        public bool IsRegex { get; set; }

        /// <summary>
        /// Whether this device type is the fallback.
        /// Only one can be selected as fallback at a given point in time.
        /// </summary>
        public bool IsFallback { get; set; }

        /// <summary>
        /// Old property, now RallaRenVersion is used.
        /// </summary>
        public bool RallaRen { get; set; }
        public string FWTypeName { get; set; }
        public int FWType { get; set; }
        public int FWGroup { get; set; }
        /// <summary>
        /// The logic key is Type, so two device types with the same Type share one key.
        /// </summary>
        public string Key => Type;
        public RallaRenVersion RallaRenVersion { get; set; }
        public int MacPollingLanInterfaces { get; set; }
        public int MacPollingWlanInterfaces { get; set; }
        public HardwarePlatform? Platform { get; set; }
        public DeviceTypeCapability Capability { get; set; }
        public int PartnerPortalType { get; set; }

        public virtual ICollection<DeviceSettingsGroupDeviceType> SupportedDeviceSettingsGroups { get; set; }

        /// <summary>
        /// IsCB reads RallaRenVersion only; the older RallaRen flag has no effect here.
        /// </summary>
        public bool IsCB => RallaRenVersion == RallaRenVersion.CB;

        /// <summary>
        /// Platform is nullable; when it is null, IsPF1, IsPF4 and IsPF5 are all false.
        /// </summary>
        public bool IsPF1 => Platform == HardwarePlatform.PF1;

        public bool IsPF4 => Platform == HardwarePlatform.PF4;

        public bool IsPF5 => Platform == HardwarePlatform.PF5;

    }
}
