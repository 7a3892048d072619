/*
 * Per-user row for a table setting. It links a user to that table and optionally to one
 * TableFilter; a null TableFilterId means no filter is linked.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class TableSettingUser : BaseModel<TableSettingUser>
    {
        public TableSettingUser() { }

        public Guid ApplicationUserId { get; set; }
        public ApplicationUser ApplicationUser { get; set; }

        public int TableSettingId { get; set; }
        public virtual TableSetting TableSetting { get; set; }

        public int? TableFilterId { get; set; }
        public virtual TableFilter TableFilter { get; set; }
    }
}
