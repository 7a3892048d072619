/*
 * Payload for registering devices in bulk: the access permission, the registration ids, an
 * optional tenant and tags. The JsonProperty attributes bind these to camelCase JSON keys when
 * Newtonsoft.Json is used.
 */
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class BulkRegistrationActionPayloadDto : PayloadBaseDto
    {
        [JsonProperty("accessPermission")]
        public DeviceAccessPermission AccessPermission { get; set; }

        [JsonProperty("registrationIds")]
        public int[] RegistrationIds { get; set; }

        /// <summary>
        /// Nullable, so the JSON may omit the tenant.
        /// </summary>
        [JsonProperty("tenantId")]
        public int? TenantId { get; set; }

        [JsonProperty("tags")]
        public TagDto[] Tags { get; set; }
    }
}
