/*
 * Join entity giving one application role a TenantAccessLevel on one tenant, pairing the role's
 * Guid key with the tenant's int key and navigation properties for both sides.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class ApplicationRoleTenant
    {
        public Guid ApplicationRoleId { get; set; }
        public virtual ApplicationRole ApplicationRole { get; set; }

        public int TenantId { get; set; }

        public virtual Tenant Tenant { get; set; }

        public TenantAccessLevel AccessLevel { get; set; }
    }
}
