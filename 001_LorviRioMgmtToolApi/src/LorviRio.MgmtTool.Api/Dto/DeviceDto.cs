/*
 * Carries everything about one device that is sent across the API boundary. This covers its
 * identity, address, tenant, firmware details, a set of capability and feature flags, password
 * status, tags and a nested current-state object.
 */
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceDto
    {
        public string DeviceId { get; set; }

        public string ConnectionId { get; set; }

        public string SerialNumber { get; set; }

        public string FWVersion { get; set; }

        public string BuildNumber { get; set; }

        public string Address { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string TenantName { get; set; }

        public string Type { get; set; }

        public string Compatibility { get; set; }

        /// <summary>
        /// A new DeviceDto counts as belonging to the unassigned tenant until TenantId is set.
        /// </summary>
        public int TenantId { get; set; } = TenantConst.UNASSIGNED_TENANT_ID;

        public int FWType { get; set; }

        public int FWGroup { get; set; }

        public int EthernetMode { get; set; }

        public bool IsCB { get; set; }

        public RallaRenVersion RallaRenVersion { get; set; }

        public bool IsVZ2 { get; set; }

        public bool IsPF1 { get; set; }

        public bool IsPF4 { get; set; }

        public bool IsPF5 { get; set; }

        public bool IsVZConnected { get; set; }

        public ConnectionState VZConnectionState { get; set; }

        public bool IsPowerSavingEnabled { get; set; }

        public bool IsHdmiAutoOff { get; set; }

        public VersionActuality FWActuality { get; set; }

        /// <summary>
        /// These are the firmware versions offered for this device; the array is null unless it is
        /// filled in.
        /// </summary>
        public FWVersionDto[] AvailableFWVersions { get; set; }

        public string FwVersionLatest { get; set; }

        public int DeviceTypeId { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Kept separate from Password so the DTO can report whether a password exists without
        /// including its value.
        /// </summary>
        public bool IsPasswordSet { get; set; }

        public bool IsClientPasswordReset { get; set; }

        public string SortKey { get; set; }

        public string Content { get; set; }

        public string Model { get; set; }

        public bool IsRaucSupported { get; set; }

        /// <summary>
        /// Defaults to Guid.Empty when the DTO is created without a token.
        /// </summary>
        public Guid ConcurrencyToken { get; set; }

        public bool IsMgmtHubDevice { get; set; }

        public TagDto[] Tags { get; set; }

        /// <summary>
        /// Holds the connection state, the operating state and an optional progress payload.
        /// </summary>
        public DeviceStateDto CurrentStates { get; set; }

        public string DeviceStateDisplayText { get; set; }

        public DeviceTypeCapability Capability { get; set; }

        public DeviceActionRequirement ActionRequirement { get; set; }
    }
}
