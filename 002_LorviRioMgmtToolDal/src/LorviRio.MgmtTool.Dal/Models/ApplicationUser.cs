/*
 * Identity user keyed by a Guid, extended with a role name, language, refresh token and its
 * expiry, directory identifiers, notification switches, provisioning origin and disabled and
 * protected flags.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    // Add profile data for application users by adding properties to the ApplicationUser class
    public class ApplicationUser : IdentityUser<Guid>
    {
        public ApplicationUser()
            : base()
        {
            // Assigns a fresh Guid on construction, so each new user object carries a non-empty
            // key before it is stored.
            Id = Guid.NewGuid();
        }

        public string Role { get; set; }

        public string Language { get; set; }


        public string RefreshToken { get; set; }

        public string AADIdentifier { get; set; }

        public DateTime? RefreshTokenExpiryTime { get; set; }

        public bool EventLogNotification { get; set; }
        public bool DeviceHealthNotification { get; set; }

        public UserProvisioningType Origin { get; set; }
        public bool Disabled { get; set; }
        public Guid? ADObjectGUID { get; set; }

        public bool Protected { get; set; }
    }
}
