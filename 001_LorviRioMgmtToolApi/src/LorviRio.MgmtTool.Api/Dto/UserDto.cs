/*
 * User as sent to clients: id, user name, email, language and role; flags for event-log and
 * device-health notifications; the provisioning origin; and the disabled and protected states.
 */
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class UserDto
    {
        public Guid Id { get; set; }

        public string UserName { get; set; }

        public string Email { get; set; }

        public string Language { get; set; }

        public string Role { get; set; }

        public bool EventLogNotification { get; set; }

        public bool DeviceHealthNotification { get; set; }

        public UserProvisioningType Origin { get; set; }

        public bool Disabled { get; set; }

        public bool Protected { get; set; }
    }
}
