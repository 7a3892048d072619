/*
 * Tenant whose Name also serves as its logical key. DeviceCount is not mapped to a column, so it
 * holds only what is set in memory and is 0 otherwise.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class Tenant : BaseModel<Tenant>, ILogicKey
    {
        public string Name { get; set; }

        public virtual ICollection<ApplicationRoleTenant> ApplicationRoleTenants { get; set; }

        [NotMapped]
        public int DeviceCount { get; set; }

        public string Key => Name;
    }
}
