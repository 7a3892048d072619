/*
 * Identity role keyed by a Guid, extended with directory identifiers, a protected flag, an
 * optional directory object Guid and the tenants the role has access to.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ApplicationRole : IdentityRole<Guid>
    {
        public ApplicationRole()
            : base()
        {
            // Assigns a fresh Guid so a new role has a non-empty key before it is stored, and
            // starts the tenant collection empty so entries can be added at once.
            Id = Guid.NewGuid();
            ApplicationRoleTenants = new HashSet<ApplicationRoleTenant>();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the Guid and the empty tenant set are in
        /// place before the name is applied.
        /// </summary>
        public ApplicationRole(string roleName) : this()
        {
            this.Name = roleName;
        }

        public string ADIdentifier { get; set; }

        public string AADIdentifier { get; set; }

        public bool Protected { get; set; }
        public virtual ICollection<ApplicationRoleTenant> ApplicationRoleTenants { get; set; }
        public Guid? ADObjectGUID { get; set; }
    }
}
