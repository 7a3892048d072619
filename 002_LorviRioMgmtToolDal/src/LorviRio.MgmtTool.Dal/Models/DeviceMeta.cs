/*
 * Defines three related entities. DeviceMeta carries a device's serial number, its tenant, its
 * tags (through DeviceMetaTag rows) and links to the Device and DeviceRegistration.
 * DeviceRegistration holds a MAC address, serial number, current and pending secrets and an access
 * permission, and uses the MAC address as its logic key. The back-references to Device,
 * DeviceRegistration and Tenant, and DeviceMetaTag.DeviceMeta, are JsonIgnore, so serializing a
 * DeviceMeta does not recurse into them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Dal.Models
{
    [DebuggerDisplay("{SerialNumber, nq}")]
    public class DeviceMeta : BaseModel<DeviceMeta>, ITenantEntity
    {
        public string SerialNumber { get; set; }

        public virtual ICollection<DeviceMetaTag> DeviceMetaTags { get; set; }

        [JsonIgnore]
        public virtual Device Device { get; set; }

        [JsonIgnore]
        public virtual DeviceRegistration DeviceRegistration { get; set; }

        [JsonIgnore]
        public virtual Tenant Tenant { get; set; }

        /// <summary>
        /// A new entry defaults to the unassigned-tenant constant rather than 0 until TenantId is
        /// set.
        /// </summary>
        public int TenantId { get; set; } = TenantConst.UNASSIGNED_TENANT_ID;
    }


    [DebuggerDisplay("{Tag, nq}")]
    public class DeviceMetaTag
    {
        public int DeviceMetaId { get; set; }

        public int TagId { get; set; }

        [JsonIgnore]
        public virtual DeviceMeta DeviceMeta { get; set; }

        public virtual Tag Tag { get; set; }
    }


    public class DeviceRegistration : BaseModel<DeviceRegistration>, ILogicKey
    {
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public string Secret { get; set; }
        public string PendingSecret { get; set; }
        public Enums.DeviceAccessPermission AccessPermission { get; set; }

        public bool OnboardingNotificationSent { get; set; }


        // ILogicKey implementation
        public string Key { get => MacAddress; }

        public virtual DeviceMeta DeviceMeta { get; set; }
    }
}
