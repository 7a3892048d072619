/*
 * Describes a device registration: its MAC address, serial number, tenant, access permission,
 * onboarding status, optional creation time and tags.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceRegistrationDto
    {
        public int Id { get; set; }

        public string MacAddress { get; set; }

        public string SerialNumber { get; set; }

        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public DeviceAccessPermission AccessPermission { get; set; }

        public bool OnboardingCompleted { get; set; }

        public DateTime? CreatedAt { get; set; }

        public TagDto[] Tags { get; set; }
    }
}
