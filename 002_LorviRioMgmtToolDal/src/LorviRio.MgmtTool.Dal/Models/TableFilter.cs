/*
 * Named, saved column filter for one table setting, kept as JSON text. The owning user id is
 * nullable, so a filter can exist without a user attached.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class TableFilter : BaseModel<TableFilter>
    {
        public TableFilter() { }

        // Name of the TableFilter
        public string Name { get; set; }
        public string ColumnFilterJson { get; set; }
        public int TableSettingId { get; set; }
        public virtual TableSetting TableSetting { get; set; }
        public Guid? ApplicationUserId { get; set; }
        public virtual ApplicationUser ApplicationUser { get; set; }
    }
}
