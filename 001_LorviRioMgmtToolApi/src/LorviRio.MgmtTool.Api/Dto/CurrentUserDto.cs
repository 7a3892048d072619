/*
 * Carries a user's id, name, email, language, notification preferences, provisioning origin and
 * protected flag. It also holds three password fields: the recent password, a new password and its
 * confirmation. Nothing shown here checks that the new password matches its confirmation.
 */
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class CurrentUserDto
    {
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public string Email { get; set; }

        public string Language { get; set; }

        public string RecentPassword { get; set; }

        public string Password { get; set; }

        public string ConfirmPassword { get; set; }

        public string RedirectOrigin { get; set; }

        public bool EventLogNotification { get; set; }

        public bool DeviceHealthNotification { get; set; }

        public UserProvisioningType Origin { get; set; }

        public bool Protected { get; set; }
    }
}
